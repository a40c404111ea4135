/*
 * Holds an account's email, read from and written to JSON as "email".
 */
using Newtonsoft.Json;

namespace Model.Accounts
{
	internal class AccountInfo
	{
		private string login;
		public AccountInfo()
		{
		}

		[JsonProperty("email")]
		public string Email { get => login; set { login = value; } }
	}
}
