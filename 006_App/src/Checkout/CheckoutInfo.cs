/*
 * Wraps one checkout URL, read from or written to the JSON key "checkout".
 */
using Newtonsoft.Json;

namespace Checkout
{
	class CheckoutInfo
	{
		private string checkoutUrl;

		[JsonProperty("checkout")]
		public string CheckoutUrl {
			get { return checkoutUrl; }
			set { checkoutUrl = value; }
		}
	}
}
