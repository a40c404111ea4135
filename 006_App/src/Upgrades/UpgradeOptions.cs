/*
 * Groups upgrade choices parsed from JSON: checkout links for extending and for upgrading from a
 * paid plan, plus an UpgradePlan under "upgrade".
 */
using Checkout;
using Newtonsoft.Json;
using Rm6SMGuQRftj73oEIUM;

namespace Upgrades
{
	class UpgradeOptions
	{
		private CheckoutInfo extend;
		private UpgradePlan upgrade;
		private	CheckoutInfo upgradeFromPaid;

		// Properties.
		[JsonProperty("extend")]
		public CheckoutInfo Extend {
			get { return extend; }
			set { extend = value; }
		}
		[JsonProperty("upgrade")]
		public UpgradePlan Upgrade {
			get { return upgrade; }
			set { upgrade = value; }
		}
		[JsonProperty("upgradeFromPaid")]
		public CheckoutInfo UpgradeFromPaid {
			get { return upgradeFromPaid; }
			set { upgradeFromPaid = value; }
		}
	}

}
