/*
 * Carries a username, uuid and hash that Newtonsoft.Json maps to the lowercase keys username, uuid
 * and hash, plus one check on the username's length that is kept out of JSON.
 */
using Newtonsoft.Json;
using System;

namespace Credentials
{
    class CredentialSet
    {
        private string _username;
        private string _uuid;
        private string _hash;

        [JsonProperty("username")]
        public string Username
        {
            get
            {
                return _username;
            }

            set
            {
                _username = value;
            }
        }

        [JsonProperty("uuid")]
        public string Uuid
        {
            get
            {
                return _uuid;
            }

            set
            {
                _uuid = value;
            }
        }

        [JsonProperty("hash")]
        public string Hash
        {
            get
            {
                return _hash;
            }

            set
            {
                _hash = value;
            }
        }

        /// <summary>
        /// Computed from Username on each read and never serialized. A null username gives false,
        /// and 34 or more characters give true, so a 33-character name returns false.
        /// </summary>
        [JsonIgnore]
        public bool HasLongUsername
        {
            get
            {
                String username = Username;
                if (username == null)
                {
                    return false;
                }
                return username.Length >= 34;
            }
        }
    }

}
