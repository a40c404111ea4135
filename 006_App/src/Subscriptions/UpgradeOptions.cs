/*
 * Json.NET model grouping four UpgradePlan values under the keys "extend", "upgrade",
 * "upgradeFromPaid" and "upgradeFromTrial".
 */
using Newtonsoft.Json;

namespace Subscriptions
{
	internal class UpgradeOptions
	{
		[JsonProperty("extend")]
		public UpgradePlan Extend { get; set; }
		[JsonProperty("upgrade")]
		public UpgradePlan Upgrade { get; set; }
		[JsonProperty("upgradeFromPaid")]
		public UpgradePlan UpgradeFromPaid { get; set; }
		[JsonProperty("upgradeFromTrial")]
		public UpgradePlan UpgradeFromTrial { get; set; }
	}
}
