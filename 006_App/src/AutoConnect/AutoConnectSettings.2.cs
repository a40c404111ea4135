/*
 * Holds the auto-connect settings as a JSON-serializable record: an on/off flag, a default action
 * each for secure Wi-Fi, insecure Wi-Fi and Ethernet networks, and a list of saved Wi-Fi networks.
 * Every property reads and writes its backing field directly, and each JsonProperty attribute
 * fixes the JSON key, so renaming a property does not change the stored key.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace AutoConnect
{
    internal class AutoConnectSettings
    {
        private bool isActive;
        private Calmedor.Configuration.AutoConnectDefaultAction secureWifi;
        private Calmedor.Configuration.AutoConnectDefaultAction inSecureWifi;
        private Calmedor.Configuration.AutoConnectDefaultAction ethernetNetwork;
        private ObservableCollection<WifiNetwork> savedWiFiNetworks;

        public AutoConnectSettings()
        {
            // Starts the list empty rather than null so callers can add to it at once; the setter
            // still accepts null or a replacement list, and anyone holding the old collection will
            // not see changes made to the new one.
            SavedWiFiNetworks = new ObservableCollection<WifiNetwork>();
        }

        [JsonProperty("IsActive")]
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        [JsonProperty("SecureWifi")]
        public Calmedor.Configuration.AutoConnectDefaultAction SecureWifi
        {
            get { return secureWifi; }
            set { secureWifi = value; }
        }

        [JsonProperty("InSecureWifi")]
        public Calmedor.Configuration.AutoConnectDefaultAction InSecureWifi
        {
            get { return inSecureWifi; }
            set { inSecureWifi = value; }
        }

        [JsonProperty("EthernetNetwork")]
        public Calmedor.Configuration.AutoConnectDefaultAction EthernetNetwork
        {
            get { return ethernetNetwork; }
            set { ethernetNetwork = value; }
        }

        [JsonProperty("SavedWiFiNetworks")]
        public ObservableCollection<WifiNetwork> SavedWiFiNetworks
        {
            get { return savedWiFiNetworks; }
            set { savedWiFiNetworks = value; }
        }
    }
}
