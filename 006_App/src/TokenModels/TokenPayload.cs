using Newtonsoft.Json;

namespace TokenModels
{
    /// <summary>
    /// Access token json mapping object.
    /// </summary>
    class TokenPayload
    {
        /// <summary>
        /// Holds the raw value bound to the "token" json key; stays null when the key is absent.
        /// </summary>
        private string token;

        /// <summary>
        /// User access token.
        /// </summary>
        [JsonProperty("token")]
        public string Token
        {
            get
            {
                return token;
            }
            set
            {
                token = value;
            }
        }
    }
}
