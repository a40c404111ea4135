/*
 * Holds a JSON response whose keys extend, upgrade and upgradeFromPaid are mapped onto three
 * properties by Newtonsoft.Json. Each property only reads or writes its own backing field, so a
 * key absent from the JSON leaves that property null.
 */
using Newtonsoft.Json;
using KHogbN6k5g7SoYWXUB7;
using UpgradeApi;

namespace LicenseModels
{
    class VersionCheckResponse
    {
        private LicensePlan extend;
        private PricingPageItem upgrade;
        private LicensePlan upgradeFromPaid;

        [JsonProperty("extend")]
        public LicensePlan ExtendPlan {
            get
            {
                return extend;
            }
            set
            {
                extend = value;
            }
        }

        /// <summary>
        /// The upgrade key deserializes into a PricingPageItem, while the other two keys use
        /// LicensePlan.
        /// </summary>
        [JsonProperty("upgrade")]
        public PricingPageItem UpgradePlan
        {
            get { return upgrade; }
            set { upgrade = value; }
        }

        [JsonProperty("upgradeFromPaid")]
        public LicensePlan PaidUpgradePlan
        {
            get { return upgradeFromPaid; }
            set { upgradeFromPaid = value; }
        }
    }
}
