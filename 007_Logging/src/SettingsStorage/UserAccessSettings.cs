/*
 * Holds one user's entry in the settings file as three strings.
 */
using Newtonsoft.Json;

namespace SettingsStorage;

internal class UserAccessSettings
{
	private string user;

	private string appDataFolder;

	private string data;

	/// <summary>
	/// The explicit JSON names keep the file keys stable even if a property is renamed.
	/// </summary>
	[JsonProperty("User")]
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

	[JsonProperty("AppDataFolder")]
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

	[JsonProperty("Data")]
	public string Data
	{
		get
		{
			return data;
		}
		set
		{
			data = value;
		}
	}
}
