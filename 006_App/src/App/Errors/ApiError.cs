/*
 * Deserializes an error response, mapping error_type and error_code into enum types, error_message
 * into text and the numeric code into an int.
 */
using AccountCreation;
using Newtonsoft.Json;
using zDZ7N6MLCGyCwqrixtn;

namespace App.Errors
{
    internal class ApiError
    {
        [JsonProperty("error_type")]
        public ErrorType ErrorType { get; set; }

        [JsonProperty("error_code")]
        public AccountErrorCode ErrorCode { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }
    }
}
