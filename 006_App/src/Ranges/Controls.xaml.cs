/*
 * An integer minimum and maximum read from or written to JSON under the keys min and max. Nothing
 * checks that min is not greater than max.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;



namespace Ranges {
    internal class IntRange {
        int min;
        int max;

        [Newtonsoft.Json.JsonProperty("min")]
        public int Min { get => min; set => min = value; }
        [Newtonsoft.Json.JsonProperty("max")]
        public int Max { get => max; set => max = value; }
    }
}
