using System;
using System.Collections.Generic;
using Newtonsoft.Json;   // needed for the class

namespace App.Messaging
{
    /// <summary>
    /// A message exchanged over the JSON API.
    /// </summary>
    internal class ServerMessage
    {
        /// <summary>
        /// Backing fields of the properties below; JSON names come from the JsonProperty
        /// attributes on the properties, not from these fields.
        /// </summary>
        private string id;
        private string type;
        private string title;
        private Dictionary<string, string> payload;

        public ServerMessage()
        {
            // String resources are set up before any Lookup call, so the other members can resolve
            // ids afterwards.
            InitializeResources();
            // Starts empty so HasPayloadEntry works on a new message; a JSON "payload" of null
            // would replace it and make that check throw.
            Payload = new Dictionary<string, string>();
        }

        /// <summary>
        /// The identifier of this message.
        /// </summary>
        [JsonProperty("id")]
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// The type of message.
        /// </summary>
        [JsonProperty("type")]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// The title of the message.
        /// </summary>
        [JsonProperty("title")]
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// Message parameters.
        /// </summary>
        [JsonProperty("payload")]
        public Dictionary<string, string> Payload
        {
            get { return payload; }
            set { payload = value; }
        }

        [JsonIgnore]
        public bool HasPayloadEntry
        {
            // Tests only whether the key is present; the value stored under it may still be null
            // or empty.
            get { return Payload.ContainsKey(Lookup(10012)); }
        }

        [JsonIgnore]
        public MessageStatus State
        {
            get
            {
                string e = this.Type;
                // Compares with ordinal equality, so a type differing only in case or spacing
                // falls through to Unknown, as does a null Type.
                if (e == Lookup(28264))
                    return MessageStatus.JSToClientLib;
                else if (e == Lookup(28274))
                    return MessageStatus.JSToNativeLib;
                else if (e == Lookup(28256))
                    return MessageStatus.CLibToJS;
                else
                    return MessageStatus.Unknown;
            }
        }

        internal static void InitializeResources()
        {
            ResourceLoader.StringResources.Initialize();
        }

        internal static string Lookup(int id)
        {
            return ResourceLoader.StringResources.GetString(id);
        }
    }
}
