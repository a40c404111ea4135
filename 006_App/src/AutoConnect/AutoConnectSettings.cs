/*
 * Json.NET model of auto-connect settings: an on/off flag, one AutoConnectDefaultAction each for
 * secure Wi-Fi, insecure Wi-Fi and Ethernet, and a list of saved Wi-Fi networks.
 */
using System.Collections.ObjectModel;
using Calmedor.Configuration;
using Newtonsoft.Json;
using WifiNetworks;

namespace AutoConnect
{
	internal class AutoConnectSettings
	{
		public AutoConnectSettings()
		{
			// Starts the list empty so it is not null for a new instance or when the JSON omits
			// the key.
			SavedWiFiNetworks = new ObservableCollection<WifiNetwork>();
		}

		[JsonProperty("IsActive")] public bool IsActive { get; set; }

		[JsonProperty("SecureWifi")] public AutoConnectDefaultAction SecureWifi { get; set; }

		[JsonProperty("InSecureWifi")] public AutoConnectDefaultAction InSecureWifi { get; set; }

		[JsonProperty("EthernetNetwork")] public AutoConnectDefaultAction EthernetNetwork { get; set; }

		[JsonProperty("SavedWiFiNetworks")]
		public ObservableCollection<WifiNetwork> SavedWiFiNetworks { get; set; }
	}
}
