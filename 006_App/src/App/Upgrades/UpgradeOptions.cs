/*
 * Groups four checkout links, each a Checkout3 carrying one URL: for extending, for upgrading, and
 * for upgrading from paid or from trial.
 */
using Newtonsoft.Json;
using App.Checkout2;

namespace App.Upgrades
{
    class UpgradeOptions
    {
        [JsonProperty("extend")]
        public Checkout3 Extend { get; set; }

        [JsonProperty("upgrade")]
        public Checkout3 Upgrade { get; set; }

        [JsonProperty("upgradeFromPaid")]
        public Checkout3 UpgradeFromPaid { get; set; }

        [JsonProperty("upgradeFromTrial")]
        public Checkout3 UpgradeFromTrial { get; set; }
    }
}
