/*
 * Holds the auto-connect settings that are stored as JSON: a master on/off flag, one default
 * action each for secure Wi-Fi, insecure Wi-Fi and Ethernet networks, and a list of saved Wi-Fi
 * networks that each carry their own action. The JsonProperty attributes fix the JSON key names,
 * so renaming a C# property does not change the stored key.
 */
using WifiNetworks;
using Calmedor.Configuration;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace AutoConnectSettings
{
    class AutoConnectOptions
    {
        private bool isActive;

        private AutoConnectDefaultAction secureWifi;
        private AutoConnectDefaultAction inSecureWifi;
        private AutoConnectDefaultAction ethernetNetwork;
        /// <summary>
        /// Created empty by the constructor; the setter swaps in a whole new collection, so
        /// CollectionChanged handlers attached to the old instance stop seeing edits.
        /// </summary>
        private ObservableCollection<WifiNetwork> savedWiFiNetworks;

        [JsonProperty("IsActive")]
        public bool IsActive {
            get { return this.isActive; }
            set
            {
                this.isActive = value;
            }
        }
        [JsonProperty("SecureWifi")]
        public AutoConnectDefaultAction SecureWifi
        {
            get { return this.secureWifi; }
            set
            {
                this.secureWifi = value;
            }
        }
        [JsonProperty("InSecureWifi")]
        public AutoConnectDefaultAction InSecureWifi
        {
            get { return this.inSecureWifi; }
            set
            {
                this.inSecureWifi = value;
            }
        }
        [JsonProperty("EthernetNetwork")]
        public AutoConnectDefaultAction EthernetNetwork
        {
            get { return this.ethernetNetwork; }
            set
            {
                this.ethernetNetwork = value;
            }
        }
        [JsonProperty("SavedWiFiNetworks")]
        public ObservableCollection<WifiNetwork> SavedWiFiNetworks
        {
            get { return this.savedWiFiNetworks; }
            set { this.savedWiFiNetworks = value; }
        }

        public AutoConnectOptions()
        {
            this.SavedWiFiNetworks = new ObservableCollection<WifiNetwork>();
        }
    }
}
