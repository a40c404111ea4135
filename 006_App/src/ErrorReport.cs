/*
 * JSON shape of an error report, mapped by Newtonsoft attributes to lowercase snake_case keys;
 * each property only wraps a backing field, so nothing is validated or defaulted here.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

internal class ErrorReport
{
    private string _uuid;
    private string _email;
    private string _message;
    private string _title;
    private string _event_id;
    private int _role;
    private IDictionary<string, string> _payload;

    [JsonProperty("uuid")]
    public string ID { get => _uuid; set => _uuid = value; }

    [JsonProperty("email")]
    public string Email { get => _email; set => _email = value; }

    [JsonProperty("message")]
    public string Message { get => _message; set => _message = value; }

    [JsonProperty("title")]
    public string Title { get => _title; set => _title = value; }

    [JsonProperty("event_id")]
    public string EventId { get => _event_id; set => _event_id = value; }

    /// <summary>
    /// Serialized as a JSON number. No property here sets NullValueHandling, unlike Request, so
    /// unset strings and Payload are written out as null.
    /// </summary>
    [JsonProperty("role")]
    public int Role { get => _role; set => _role = value; }

    [JsonProperty("payload")]
    public IDictionary<string, string> Payload { get => _payload; set => _payload = value; }
}
