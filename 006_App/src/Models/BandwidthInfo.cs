/*
 * Holds two integers read from or written to JSON under the keys bw_available and bw; each
 * property only stores and returns its backing field, with no range checks.
 */
using Newtonsoft.Json;

namespace Models
{
    class BandwidthInfo
    {
        private int bwAvailable;

        [JsonProperty("bw_available")]
        public int BwAvailable
        {
            get
            {
                return bwAvailable;
            }

            set
            {
                bwAvailable = value;
            }
        }

        private int bandwidth;

        [JsonProperty("bw")]
        public int Bandwidth
        {
            get
            {
                return bandwidth;
            }

            set
            {
                bandwidth = value;
            }
        }
    }
}
