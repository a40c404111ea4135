/*
 * Json.NET model carrying one account email under the JSON key "email".
 */
using Newtonsoft.Json;

namespace Accounts
{
	internal class UserAccount
	{
		[JsonProperty("email")]
		public string Email { get; set; }
	}
}
