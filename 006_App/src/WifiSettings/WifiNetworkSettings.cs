/*
 * Models the auto-connect configuration as a plain object that Newtonsoft.Json reads and writes
 * using the name given in each JsonProperty attribute. It holds an on/off switch, one
 * AutoConnectDefaultAction each for secure Wi-Fi, insecure Wi-Fi and Ethernet, and a list of saved
 * Wi-Fi networks. Its setters only store values and raise no change notifications.
 */
using gKQZx36ZoW3UC5Gnl8t;
using Calmedor.Configuration;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace WifiSettings
{
    /// <summary>
    /// Auto Connect Configuration Model Class
    /// </summary>
    internal class WifiNetworkSettings
    {
        private bool _isActive;
        private AutoConnectDefaultAction _secureWifi;
        private AutoConnectDefaultAction _inSecureWifi;
        private AutoConnectDefaultAction _ethernetNetwork;
        private ObservableCollection<SavedWifiNetwork> _savedWiFiNetworks;

        /// <summary>
        /// Constructor
        /// </summary>
        public WifiNetworkSettings()
        {
            // Starts with an empty list so a new instance, or JSON without SavedWiFiNetworks,
            // gives callers an empty collection rather than null.
            SavedWiFiNetworks = new ObservableCollection<SavedWifiNetwork>();
        }

        /// <summary>
        /// Is Active
        /// </summary>
        [JsonProperty("IsActive")]
        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
            }
        }

        /// <summary>
        /// Secure Wifi
        /// </summary>
        [JsonProperty("SecureWifi")]
        public AutoConnectDefaultAction SecureWifi
        {
            get => _secureWifi;
            set
            {
                _secureWifi = value;
            }
        }

        /// <summary>
        /// Insecure wifi
        /// </summary>
        [JsonProperty("InSecureWifi")]
        public AutoConnectDefaultAction InSecureWifi
        {
            get => _inSecureWifi;
            set
            {
                _inSecureWifi = value;
            }
        }

        /// <summary>
        /// Ethernet Network
        /// </summary>
        [JsonProperty("EthernetNetwork")]
        public AutoConnectDefaultAction EthernetNetwork
        {
            get => _ethernetNetwork;
            set
            {
                _ethernetNetwork = value;
            }
        }

        /// <summary>
        /// List of SavedWiFiNetworks
        /// </summary>
        [JsonProperty("SavedWiFiNetworks")]
        public ObservableCollection<SavedWifiNetwork> SavedWiFiNetworks
        {
            get => _savedWiFiNetworks;
            // Any assigned collection, including null, replaces the constructor's list, so code
            // holding the old reference will not see later changes.
            set => _savedWiFiNetworks = value;
        }
    }
}
