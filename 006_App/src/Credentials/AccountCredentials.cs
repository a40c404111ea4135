/*
 * Holds one account's username, server, token, realm and password, serialized by Newtonsoft.Json
 * under the numeric keys "1" to "5" rather than the property names.
 */
using Newtonsoft.Json;

namespace Credentials
{
	/// <summary>
    /// Contains the account credentials
    /// </summary>
	internal class AccountCredentials
	{
        [JsonProperty("1")]
	    public string Username { get; set; }
        
        [JsonProperty("2")]
        public string Server { get; set; }

        [JsonProperty("3")]
        public string Token { get; set; }

        [JsonProperty("4")]
        public string Realm { get; set; }

        [JsonProperty("5")]
        public string Password { get; set; }

    }
}
