/*
 * Maps one JSON object with the keys url and private onto a URL string and a boolean. A missing
 * private key leaves IsPrivate at false.
 */
using Newtonsoft.Json;

namespace Models
{
    class NetworkEntry
    {
        private string _url;
        private bool _private;

        [JsonProperty("url")]
        public string url
        {
            get
            {
                return _url;
            }

            set
            {
                _url = value;
            }
        }

        [JsonProperty("private")]
        public bool IsPrivate
        {
            get
            {
                return _private;
            }

            set
            {
                _private = value;
            }
        }
    }
}
