/*
 * Describes a server by hostname and protocol strings plus a TCP flag, all bound to JSON keys
 * through Json.NET.
 */
using Newtonsoft.Json;

internal class ServerConfig
{
    [JsonProperty("hostname")]
    public string Hostname
    {
        get
        {
            return hostname;
        }
        set
        {
            hostname = value;
        }
    }

    [JsonProperty("protocol")]
    public string Protocol
    {
        get
        {
            return protocol;
        }
        set
        {
            protocol = value;
        }
    }

    /// <summary>
    /// Nullable, so a missing or null "tcp" key stays distinct from an explicit false.
    /// </summary>
    [JsonProperty("tcp")]
    public bool? Tcp
    {
        get
        {
            return tcp;
        }
        set
        {
            tcp = value;
        }
    }

    public ServerConfig()
    {
    }

    private string hostname;
    private string protocol;
    private bool? tcp;
}
