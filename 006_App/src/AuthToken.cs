/*
 * Holds one string that Json.NET reads from and writes to the JSON key "token".
 */
using Newtonsoft.Json;

internal class AuthToken
{
    [JsonProperty("token")]
    public string Token
    {
        get
        {
            return token;
        }
        set
        {
            token = value;
        }
    }

    public AuthToken()
    {
    }

    private string token;
}
