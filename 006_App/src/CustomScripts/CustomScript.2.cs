/*
 * Describes one custom script entry for JSON: its path, an enabled flag, and visibility and
 * invocation enum values, each a plain property whose key name is fixed by JsonProperty.
 */
using Newtonsoft.Json;

namespace CustomScripts
{
    internal class CustomScript
    {
        private string path;
        private bool enable;
        private Calmedor.Configuration.CustomScriptVisibility visibility;
        private Calmedor.Configuration.CustomScriptInvokeAs invokeAs;

        /// <summary>
        /// Path has no default and stays null until it is set or deserialized.
        /// </summary>
        [JsonProperty("Path")]
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        [JsonProperty("Enable")]
        public bool Enable
        {
            get { return enable; }
            set { enable = value; }
        }

        [JsonProperty("Visibility")]
        public Calmedor.Configuration.CustomScriptVisibility Visibility
        {
            get { return visibility; }
            set { visibility = value; }
        }

        [JsonProperty("InvokeAs")]
        public Calmedor.Configuration.CustomScriptInvokeAs InvokeAs
        {
            get { return invokeAs; }
            set { invokeAs = value; }
        }
    }
}
