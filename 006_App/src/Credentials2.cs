/*
 * Carries a username and password pair that Json.NET maps to the JSON keys "username" and
 * "password"; both stay null unless set.
 */
using Newtonsoft.Json;

internal class Credentials2
{
    [JsonProperty("username")]
    public string Username
    {
        get
        {
            return username;
        }
        set
        {
            username = value;
        }
    }

    [JsonProperty("password")]
    public string Password
    {
        get
        {
            return password;
        }
        set
        {
            password = value;
        }
    }

    public Credentials2()
    {
    }

    private string username;
    private string password;
}
