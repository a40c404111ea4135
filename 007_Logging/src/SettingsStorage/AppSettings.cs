/*
 * Reads and writes the per-user access settings as JSON in AccessControlSettings.json, next to the
 * executing assembly. Load returns an empty settings object when reading throws or yields null, so
 * callers always get an instance. Save writes any non-null object and swallows every write
 * exception. Passing null to Save throws ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Calmedor.Common;
using Newtonsoft.Json;

namespace SettingsStorage;

internal class AppSettings
{
	private static readonly string SettingsFilePath;

	private List<UserAccessSettings> users;

	public AppSettings()
	{
		Users = new List<UserAccessSettings>();
	}

	/// <summary>
	/// The JSON key is "UserSpecific", not the property name, so existing files depend on this
	/// attribute.
	/// </summary>
	[JsonProperty("UserSpecific")]
	public List<UserAccessSettings> Users
	{
		get
		{
			return users;
		}
		set
		{
			users = value;
		}
	}

	public static AppSettings Load()
	{
		try
		{
			return JsonHelper.DeserializeFromFile<AppSettings>(SettingsFilePath) ?? new AppSettings();
		}
		catch (Exception)
		{
			return new AppSettings();
		}
	}

	public static void Save(object settings)
	{
		if (settings != null)
		{
			try
			{
				JsonHelper.SerializeToFile(settings, SettingsFilePath);
			}
			catch (Exception)
			{
			}
			return;
		}
		throw new ArgumentNullException("settings");
	}

	static AppSettings()
	{
		// The static constructor computes the path once, before Load or Save first runs.
		SettingsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AccessControlSettings.json");
	}
}
