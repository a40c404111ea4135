/*
 * Message envelope serialized by Newtonsoft.Json under the keys type, uuid, source and payload.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Messaging
{
    internal class EventMessage
    {
        [JsonProperty("type")]
        public string MessageType { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// Source and Payload are left out of the JSON when null, while type and uuid are written
        /// even if null under default settings.
        /// </summary>
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Payload { get; set; }
    }
}
