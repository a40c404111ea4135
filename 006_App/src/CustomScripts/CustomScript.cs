/*
 * Describes one script entry stored as JSON: the file path, whether it is enabled, and enum values
 * for its visibility and for how it is invoked. The setters store values as given, with no checks
 * on the path.
 */
using Calmedor.Configuration;
using Newtonsoft.Json;

namespace CustomScripts
{
    class CustomScript
    {
        private string path;
        private bool enable;
        private CustomScriptVisibility visibility;
        private CustomScriptInvokeAs invokeAs;
        [JsonProperty("Path")]
        public string Path
        {
            get { return this.path; }
            set
            {
                this.path = value;
            }
        }
        [JsonProperty("Enable")]
        public bool Enable
        {
            get { return this.enable; }
            set
            {
                this.enable = value;
            }
        }
        [JsonProperty("Visibility")]
        public CustomScriptVisibility Visibility
        {
            get { return this.visibility; }
            set
            {
                this.visibility = value;
            }
        }
        [JsonProperty("InvokeAs")]
        public CustomScriptInvokeAs InvokeAs
        {
            get { return this.invokeAs; }
            set
            {
                this.invokeAs = value;
            }
        }
        #region Constructor

        /// <summary>
        /// A new instance has a null Path, Enable false, and both enums at their zero value until
        /// they are set or filled by deserialization.
        /// </summary>
        public CustomScript()
        {
        }


        #endregion
    }
}
