/*
 * Holds a username and password that Json.NET maps to lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace Accounts
{
	internal class Credentials
	{
		[JsonProperty("username")]
		public string Username { get; set; }

		[JsonProperty("password")]
		public string Password { get; set; }
	}
}
