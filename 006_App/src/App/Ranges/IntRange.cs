/*
 * A minimum and maximum integer pair that Newtonsoft.Json maps through the "min" and "max" keys.
 */
using Newtonsoft.Json;

namespace App.Ranges
{
    class IntRange
    {
        public IntRange()
        {
        }

        [JsonProperty("min")]
        public int Min { get; set; }
        [JsonProperty("max")]
        public int Max { get; set; }
    }
}
