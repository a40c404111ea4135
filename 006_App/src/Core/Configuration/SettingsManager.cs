#region

using System;
using System.IO;
using System.Reflection;
using Calmedor.Common;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Newtonsoft.Json;
using SettingsProtection;

#endregion

// ReSharper disable once CheckNamespace
namespace Core.Configuration;

/// <summary>
///     Provides access to the user's settings file.
/// </summary>
internal class SettingsManager : AppConfiguration.IAppConfiguration
{
  /// <summary>
  ///     The settings file for the users server profiles and
  ///     application settings.
  /// </summary>
  private readonly object mSettingsFilePath;

  /// <summary>
  ///     Used as object for locking the save file mechanism.
  /// </summary>
  private readonly object mSaveLock;

  /// <summary>
  ///     The loaded settings.
  /// </summary>
  private readonly Settings mSettings;

  /// <summary>
  ///     The protector for the loaded settings.
  /// </summary>
  private readonly SettingsProtector mSettingsProtector;

  public SettingsManager(string filePath, string version)
  {
    // The lock object must exist before Save runs at the end of this constructor.
    mSaveLock = new object();
    mSettingsFilePath = filePath;
    // Load never returns null: a missing or unreadable file yields fresh defaults.
    mSettings = Load(filePath, version);
    mSettingsProtector = new SettingsProtector(Settings);
    // Saving at once writes any corrections made during loading, or creates the file on first run.
    Save();
  }

  /// <summary>
  ///     Gets the settings of the server profiles and application.
  /// </summary>
  public Settings Settings
  {
    get { return mSettings; }
  }

  /// <summary>
  ///     Gets the protector for the loaded settings.
  /// </summary>
  public SettingsProtector GetConfigStore()
  {
    return mSettingsProtector;
  }

  /// <summary>
  ///     Loads the server profile and application settings.
  /// </summary>
  /// <param name="filePath">
  ///     The path to a file that contains the users settings.
  /// </param>
  /// <param name="version">
  ///     The program's version number.
  /// </param>
  /// <returns></returns>
  private static Settings Load(string filePath, string version)
  {
    SettingsManager.SettingsLoader o = new();
    o.filePath = filePath;
    // Any exception while reading or parsing is swallowed and treated like a missing file.
    Settings settings = File.Exists(o.filePath) ? Try.Catch<Settings>(o.LoadFromFile, null) : null;
    // A file that exists but cannot be read is copied aside first, so the defaults the
    // constructor saves do not overwrite the stored profiles and settings.
    if (settings == null && File.Exists(o.filePath))
      Try.Catch(() => File.Copy(o.filePath, o.filePath + ".bak", true));

    if (settings == null)
      return new Settings
      {
        Version = version,
        FirstRun = true
      };

    // Before Windows 8 the adapter falls back to its default value and the fast proxy is turned
    // off.
    if (!OSVersionHelper.IsWindows8OrGreater)
    {
      settings.OpenVpnSettings.Adapter = default(OpenVpnAdapter);
      settings.UseFastProxy = false;
    }

    // Custom DNS stays on only if both address values hold entries without nulls.
    if (settings.UseCustomDns
        && (settings.DnsAddresses.IsEmptyOrWithNulls() || settings.DnsAddressesV6.IsEmptyOrWithNulls()))
    {
      settings.UseCustomDns = false;
    }

    // An out-of-range number read from the file is replaced by the enum's default value.
    if (!Enum.IsDefined(typeof(ServerIpVersionType), settings.ServerIpVersion))
    {
      settings.ServerIpVersion = default(ServerIpVersionType);
    }

    return settings;
  }

  /// <summary>
  ///     Returns whether both required settings values are set.
  /// </summary>
  public bool HasChanges()
  {
    return !string.IsNullOrEmpty(Settings.AccessToken) && !string.IsNullOrEmpty(Settings.ProtectedCredentials);
  }

  /// <summary>
  ///     Saves the users settings to the settings file.
  /// </summary>
  public void Save()
  {
    // The lock keeps concurrent saves from writing the same file at once.
    lock (mSaveLock)
    {
      JsonHelper.SerializeToFile(Settings, (string)mSettingsFilePath);
    }
  }

  /// <summary>
  ///     Serializes a copy of the settings to a string after clearing
  ///     every readable and writable property marked with the attribute.
  /// </summary>
  /// <returns>
  ///     Returns the settings as string with the marked properties cleared.
  /// </returns>
  public string GetFilePath()
  {
    // A serialize and deserialize round trip gives a separate copy, so clearing values leaves the
    // live settings untouched.
    var settings = JsonHelper.DeserializeFromBytes<Settings>(JsonHelper.SerializeToBytes(Settings));
    var array = settings.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
    for (var i = 0; i < array.Length; i++)
    {
      var propertyInfo = array[i];
      // Only readable, writable properties marked with JsonIgnoreAttribute are cleared; they are
      // set to null, which a value-type property cannot accept.
      if (!propertyInfo.CanRead || !propertyInfo.CanWrite || propertyInfo.IsSpecialName
          || propertyInfo.GetCustomAttributes(typeof(JsonIgnoreAttribute), false).Length == 0)
        continue;

      propertyInfo.SetValue(settings, null, null);
    }

    return JsonHelper.SerializeToString(settings);
  }

  /// <summary>
  ///     Loads the settings from a file.
  /// </summary>
  private sealed class SettingsLoader
  {
    /// <summary>
    ///     The settings file for the users server profiles and
    ///     application settings.
    /// </summary>
    public string filePath;

    internal Settings LoadFromFile()
    {
      return JsonHelper.DeserializeFromFile<Settings>(filePath, null);
    }
  }
}
