/*
 * Holds the review and feedback strings read from JSON; ServerDetails carries one as Rating.
 */
using Newtonsoft.Json;

namespace App.Feedback
{
    class ReviewForm
    {
        [JsonProperty("review")]
        public string Review { get; set; }

        [JsonProperty("feedback")]
        public string Feedback { get; set; }
    }
}
