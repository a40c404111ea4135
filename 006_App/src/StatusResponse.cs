/*
 * JSON response body holding only a success flag.
 */
using Newtonsoft.Json;

internal class StatusResponse
{
    private bool _success;

    [JsonProperty("success")]
    public bool Success { get => _success; set => _success = value; }
}
