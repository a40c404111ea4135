using Reports;
using MessagingHost;
using Newtonsoft.Json;

namespace StatusMessaging
{
    internal class StatusMessage : ReportBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusMessage"/> class.
        /// </summary>
        public StatusMessage()
        {
            // Every status message starts as an error report.
            Status = ResultStatus.Error;
        }

        /// <summary>
        /// Serialized as "message", first among this class's properties.
        /// </summary>
        [JsonProperty("message", Order = 0)]
        public string Message
        {
            get;
            set;
        }
    }
}
