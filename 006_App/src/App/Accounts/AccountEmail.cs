/*
 * Holds one email address carried under the JSON key "email".
 */
using Newtonsoft.Json;

namespace App.Accounts
{
    class AccountEmail
    {
        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
