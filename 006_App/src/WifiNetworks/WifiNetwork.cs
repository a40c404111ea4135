/*
 * Represents one saved Wi-Fi network in JSON form: its SSID, whether it is encrypted, and the
 * auto-connect action to take for it. AutoConnectOptions keeps a collection of these.
 */
using Calmedor.Configuration;
using Newtonsoft.Json;

namespace WifiNetworks
{
    class WifiNetwork
    {
        private string ssId;
        private bool isEncrypted;
        private AutoConnectDefaultAction action;

        [JsonProperty("Ssid")]
        public string Ssid
        {
            get { return this.ssId; }
            set
            {
                this.ssId = value;
            }
        }
        [JsonProperty("IsEncrypted")]
        public bool IsEncrypted
        {
            get { return this.isEncrypted; }
            set
            {
                this.isEncrypted = value;
            }
        }
        [JsonProperty("Action")]
        public AutoConnectDefaultAction Action
        {
            get { return this.action; }
            set
            {
                this.action = value;
            }
        }
        #region Constructor

        /// <summary>
        /// Leaves Ssid null, IsEncrypted false and Action at its zero enum value until set; nothing
        /// here keeps SSIDs unique.
        /// </summary>
        public WifiNetwork()
        {
        }

        #endregion
    }
}
