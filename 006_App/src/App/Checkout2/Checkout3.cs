/*
 * Carries one checkout URL from the JSON key "checkout"; UpgradeOptions holds four of these.
 */
using Newtonsoft.Json;

namespace App.Checkout2
{
    class Checkout3
    {
        [JsonProperty("checkout")]
        public string CheckoutUrl { get; set; }
    }
}
