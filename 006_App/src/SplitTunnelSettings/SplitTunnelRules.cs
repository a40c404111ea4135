/*
 * Stores split-tunnel settings as JSON: a mode, three lists of WorkspaceItem entries, two boolean
 * limits and a set of excluded IP ranges. The constructor starts every collection empty, so a
 * fresh instance has no null list or array. The getters hand out the stored instances themselves,
 * so a caller that adds to a returned list changes this object directly.
 */
using Projects;
using Calmedor.ComLib;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SplitTunnelSettings
{
    class SplitTunnelRules
    {
        private SplitTunnelMode mode;
        private List<WorkspaceItem> blackListed;
        private List<WorkspaceItem> whiteListed;
        private List<WorkspaceItem> limitToVPN;
        private bool limitSplitTunnelAppsToVpn;
        private bool limitSplitTunnelConnectivityToVpn;
        /// <summary>
        /// Kept as plain strings; nothing here parses or checks the range format.
        /// </summary>
        private string[] excludeIPRanges;

        [JsonProperty("Mode")]
        public SplitTunnelMode Mode
        {
            get { return this.mode; }
            set
            {
                this.mode = value;
            }
        }
        [JsonProperty("Blacklisted")]
        public List<WorkspaceItem> Blacklisted
        {
            get { return this.blackListed; }
            set
            {
                this.blackListed = value;
            }
        }
        [JsonProperty("Whitelisted")]
        public List<WorkspaceItem> Whitelisted
        {
            get { return this.whiteListed; }
            set
            {
                this.whiteListed = value;
            }
        }
        [JsonProperty("LimitToVpn")]
        public List<WorkspaceItem> LimitToVpn
        {
            get { return this.limitToVPN; }
            set
            {
                this.limitToVPN = value;
            }
        }
        [JsonProperty("LimitAppsToVpn")]
        public bool LimitAppsToVpn
        {
            get { return this.limitSplitTunnelAppsToVpn; }
            set
            {
                this.limitSplitTunnelAppsToVpn = value;
            }
        }
        [JsonProperty("LimitConnectivityToVpn")]
        public bool LimitConnectivityToVpn
        {
            get { return this.limitSplitTunnelConnectivityToVpn; }
            set
            {
                this.limitSplitTunnelConnectivityToVpn = value;
            }
        }
        /// <summary>
        /// Assigning null here or to any of the list properties replaces the empty default, so code
        /// that reads these collections must then handle null.
        /// </summary>
        [JsonProperty("ExcludeIPRanges")]
        public string[] ExcludeIPRanges
        {
            get { return this.excludeIPRanges; }
            set
            {
                this.excludeIPRanges = value;
            }
        }


        public SplitTunnelRules()
        {
            this.blackListed = new List<WorkspaceItem>();
            this.whiteListed = new List<WorkspaceItem>();
            this.limitToVPN = new List<WorkspaceItem>();
            // An empty array rather than null, so callers can loop over ExcludeIPRanges on a new
            // instance without a null check.
            this.excludeIPRanges = new string[0];
        }
    }
}
