/*
 * Holds a single email address that Newtonsoft.Json reads and writes under the JSON key "email".
 */
using Newtonsoft.Json;

namespace Accounts
{
    class Services
    {
        private string _email;

        [JsonProperty("email")]
        public string Email
        {
            get
            {
                return _email;
            }

            set
            {
                _email = value;
            }
        }
    }
}
