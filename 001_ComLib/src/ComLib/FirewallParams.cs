/*
 * Groups the split-tunnel mode with app lists and excluded IP ranges for the firewall part of
 * ServiceSettings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Calmedor.ComLib
{
    [DataContract]
    public class FirewallParams
    {
        /// <summary>
        /// DataContract deserialization does not run constructors, so the NotNull lists are only
        /// guaranteed for instances built in code, not for received ones.
        /// </summary>
        public FirewallParams()
        {
            WhitelistedApps = new List<string>();
            BlacklistedApps = new List<string>();
            LimitToVpnApps = new List<string>();
            ExcludeIPRanges = new string[0];
        }

        [DataMember]
        public SplitTunnelMode Mode { get; set; }

        [DataMember]
        [NotNull]
        public List<string> WhitelistedApps { get; set; }

        [DataMember]
        [NotNull]
        public List<string> BlacklistedApps { get; set; }

        [DataMember]
        [NotNull]
        public List<string> LimitToVpnApps { get; set; }

        [DataMember]
        public bool LimitConnectivityToVpn { get; set; }

        /// <summary>
        /// Unlike the app lists, this is an array marked CanBeNull, though it starts empty.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public string[] ExcludeIPRanges { get; set; }
        
        [DataMember]
        public bool LimitAppsToVpn { get; set; }
    }
}
