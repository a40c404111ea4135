/*
 * Maps a JSON object with username, uuid and hash fields, and derives from the username whether it
 * counts as long.
 */
using Newtonsoft.Json;

namespace App.Credentials
{
    class Credentials2
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonIgnore]
        public bool HasLongUsername
        {
            get
            {
                string text = Username;
                // A missing username is never long; otherwise 34 characters or more counts, so 33
                // gives false and 34 gives true.
                if (text == null)
                {
                    return false;
                }
                return text.Length >= 34;
            }
        }
    }
}
