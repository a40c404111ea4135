/*
 * JSON shape of an outgoing request with type, uuid, optional source and a string-to-string
 * payload.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

internal class Request
{
    private string _type;
    private string _uuid;
    private string _source;
    private Dictionary<string, string> _payload;

    [JsonProperty("type")]
    public string Type { get => _type; set => _type = value; }

    [JsonProperty("uuid")]
    public string Uuid { get => _uuid; set => _uuid = value; }

    /// <summary>
    /// Source and Payload are dropped from the JSON when null, whereas Type and Uuid are always
    /// written, as null if unset.
    /// </summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    public string Source { get => _source; set => _source = value; }

    [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, string> Payload { get => _payload; set => _payload = value; }
}
