/*
 * Shape of an API error body, binding the JSON keys error_type, error_code, error_message and code
 * to typed properties for Newtonsoft.Json.
 */
using Calmedor.Common.Json.Converters;
using Newtonsoft.Json;

namespace ApiErrors
{
    internal class ApiErrorResponse
    {
        [JsonProperty("error_type")]
        public ErrorKind ErrorType { get; set; }

        [JsonProperty("error_code")]
        public SignupError ErrorCode { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }
    }
}
