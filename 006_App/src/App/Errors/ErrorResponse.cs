/*
 * Maps an error reply from JSON into its kind, an error code, a message and a plain numeric code,
 * each under its own snake_case key.
 */
using Newtonsoft.Json;

namespace App.Errors
{
    class ErrorResponse
    {
        [JsonProperty("error_type")]
        public ApiErrors2.ApiErrorKind ErrorType { get; set; }

        [JsonProperty("error_code")]
        public ApiErrorCode ErrorCode { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }
    }
}
