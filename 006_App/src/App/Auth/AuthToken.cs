/*
 * Carries one string deserialized from the JSON field token.
 */
using Newtonsoft.Json;

namespace App.Auth
{
    internal class AuthToken
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
