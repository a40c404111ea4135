/*
 * Holds a link's URL and privacy flag for Newtonsoft.Json, which maps them to the JSON names url
 * and private.
 */
using Newtonsoft.Json;   // for the attributes

namespace App.Sharing
{
    internal class LinkInfo
    {
        private string url;
        private bool isPrivate;

        [JsonProperty("url")]
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// The JSON key is private, not IsPrivate, so payloads must use that name.
        /// </summary>
        [JsonProperty("private")]
        public bool IsPrivate
        {
            get { return isPrivate; }
            set { isPrivate = value; }
        }
    }
}
