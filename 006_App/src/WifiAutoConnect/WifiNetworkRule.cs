/*
 * Maps one JSON object to an SSID, an encryption flag and an AutoConnectDefaultAction, with each
 * property bound to an explicit JSON key.
 */
using Calmedor.Configuration;
using Newtonsoft.Json;

namespace WifiAutoConnect
{
    class WifiNetworkRule
    {
        [JsonProperty("Ssid")]
        public string Ssid { get; set; }

        [JsonProperty("IsEncrypted")]
        public bool IsEncrypted { get; set; }

        [JsonProperty("Action")]
        public AutoConnectDefaultAction Action { get; set; }
    }
}
