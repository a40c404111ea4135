/*
 * Deserializes the reply to applying a key (action, type, days and checkoutUrl) and derives Status
 * from the type string.
 */
using BW8jMwsqnKQBxo1HP8v;
using Newtonsoft.Json;

namespace CAQO5QsZX1xi8HJPLV0
{
    internal class JsonResultApplyKey
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Stays 7 when the JSON has no days field, because the initializer value is kept unless
        /// the payload supplies one.
        /// </summary>
        [JsonProperty("days")]
        public int Days { get; set; } = 7;

        [JsonIgnore]
        public CheckoutStatus Status
        {
            get
            {
                // Compares type against three strings from qoHncRmNvC by ordinal equality; a null
                // or unmatched type falls through to Unknown.
                string type = this.Type;
                if (type == ResourceHost.ResourceStrings.qoHncRmNvC(16046))
                    return CheckoutStatus.Expired;
                if (type == ResourceHost.ResourceStrings.qoHncRmNvC(28262))
                    return CheckoutStatus.Alreadyused;
                if (type == ResourceHost.ResourceStrings.qoHncRmNvC(28284))
                    return CheckoutStatus.Success;
                return CheckoutStatus.Unknown;
            }
        }

        [JsonProperty("checkoutUrl")]
        public string CheckoutUrl { get; set; }
    }
}
