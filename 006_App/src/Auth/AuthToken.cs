/*
 * Carries one token string, read from or written to the JSON key "token".
 */
using Newtonsoft.Json;

namespace Auth
{
	class AuthToken
	{
		private string token;

		[JsonProperty("token")]
		public string Token {
			get { return token; }
			set { token = value; }
		}
	}
}
