using Newtonsoft.Json;

namespace ItemSelection
{
    class ItemFilter
    {

        private string _id;
        private string[] _allow;
        private string[] _deny;
        [JsonProperty("id")] public string Id { get => this._id; set => this._id = value; }
        /// <summary>
        /// JSON key "d4" holds the allowed codes, stored in the _allow field.
        /// </summary>
        [JsonProperty("d4")] public string[] PrimaryCodes { get => _allow; set => _allow = value; }
        [JsonProperty("d6")] public string[] SecondaryCodes { get => _deny; set => _deny = value; }
        /// <summary>Set when the adapter's IPv6 binding is to be switched on again rather than its IPv6 servers written back.</summary>
        [JsonProperty("ipv6binding")] public bool RestoreIPv6Binding { get; set; }

        public ItemFilter()
        {
            // Empty arrays mean no codes listed; JSON may still set them to null.
            PrimaryCodes = new string[] { };
            SecondaryCodes = new string[] { };
        }

    }
}
