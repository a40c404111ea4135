using MessagingHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Reports
{
    /// <summary>
    /// An answer to the extension that carries an outcome, written as "success" or "error".
    /// </summary>
    internal class ReportBase
    {
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ResultStatus Status
        {
            get;
            set;
        }
    }
}
