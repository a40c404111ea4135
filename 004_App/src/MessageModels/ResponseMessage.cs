/*
 * Holds one text message that Newtonsoft.Json reads and writes under the JSON key "message".
 */
using Newtonsoft.Json;

namespace MessageModels
{
    class ResponseMessage
    {
        private string message;
        /// <summary>
        /// Keeps the JSON key lowercase although the property name is capitalized.
        /// </summary>
        [JsonPropertyAttribute("message")]
        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }
    }
}
