/*
 * Bundles the service-wide options a client sends through IConfiguration.SetServiceSettings. The
 * constructor seeds the nested FirewallParams and the kill-switch whitelist so they start
 * non-null.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Calmedor.ComLib
{
    [DataContract]
    public class ServiceSettings
    {
        public ServiceSettings()
        {
            FirewallParams = new FirewallParams();
            KillSwitchWhitelist = new string[0];
        }

        /// <summary>
        /// This is sent over WCF, but JsonIgnore keeps it out of Json.NET output for this object.
        /// </summary>
        [DataMember] [JsonIgnore]
        public string ClientSettings { get; set; }

        [DataMember]
        public bool BindVpn { get; set; }

        [DataMember]
        public bool AvoidDnsLeaks { get; set; }

        [DataMember]
        public bool LimitConnectionToVpn { get; set; }

        [DataMember]
        public bool ReconnectIfConnectionDrops { get; set; }

        /// <summary>
        /// Nullable, so a missing MTU is distinct from 0.
        /// </summary>
        [DataMember]
        public int? VpnAdapterMtu { get; set; }

        [DataMember]
        public string[] KillSwitchWhitelist { get; set; }

        [DataMember]
        public FirewallParams FirewallParams { get; set; }

        [DataMember]
        public bool AutoConnect { get; set; }

        [DataMember]
        public bool UseFastProxy { get; set; }
    }
}
