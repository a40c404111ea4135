/*
 * Holds a user name and an application data folder path, which Newtonsoft.Json maps to the JSON
 * keys User and AppDataFolder.
 */
namespace AppSettings
{
	internal class UserSettings
	{
		private string user;
		private string appDataFolder;

		[Newtonsoft.Json.JsonProperty("User")]
		public string User
		{
			get
			{
				return user;
			}
			set
			{
				user = value;
			}
		}

		[Newtonsoft.Json.JsonProperty("AppDataFolder")]
		public string AppDataFolder
		{
			get
			{
				return appDataFolder;
			}
			set
			{
				appDataFolder = value;
			}
		}
	}
}
