/*
 * Loads a Settings profile from a JSON file, or builds a new one when the file is missing or
 * cannot be read, and corrects a few loaded values. The constructor saves straight away, so the
 * file exists and holds those corrections from the start. Save writes the live Settings under a
 * per-instance lock. ExportSettings works on a copy, so clearing fields for export leaves the live
 * profile untouched.
 */
using System;
using System.IO;
using System.Reflection;
using Calmedor.Common;
using Calmedor.ComLib;
using Calmedor.Configuration;

namespace SettingsPersistence
{
    class SettingsManager : ClientSettings
    {
        private readonly string ConfigFile;
        private readonly object ConfigFileLock;
        private readonly Settings _settings;
        private readonly IDataProtector _connectButtonHandler;

        public SettingsManager(string configFile, string version)
        {
            ConfigFileLock = new object();
            ConfigFile = configFile;
            // The load must come first, because the Settings property passed on the next line
            // returns this field.
            _settings = LoadProfile(configFile, version);
            _connectButtonHandler = new IDataProtector(Settings);
            // Writes back any defaults or corrections applied during loading.
            Save();
        }

        public Settings Settings
        {
            get
            {
                return _settings;
            }
        }

        public IDataProtector GetSettingsChanged()
        {
            return _connectButtonHandler;
        }

        private static Settings LoadProfile(string filename, string version)
        {
            if (!File.Exists(filename))
            {
                return CreateProfile(version);
            }

            // A missing or unreadable file both end in fresh defaults; an unreadable one is copied
            // aside first, so the next Save does not overwrite the stored profile.
            var settings = Try.Catch(() => JsonHelper.DeserializeFromFile<Settings>(filename)); // NOTE: May return null
            if (settings == null)
            {
                Try.Catch(() => File.Copy(filename, filename + ".bak", true));
                return CreateProfile(version);
            }

            // Before Windows 8, the adapter is forced to TAP on every load, whatever was stored.
            if (!OSVersionHelper.IsWindows8OrGreater)
            {
                settings.OpenVpnSettings.Adapter = OpenVpnAdapter.TAP;
            }

            // Custom DNS is switched off if either server list is empty or contains nulls.
            if (settings.UseCustomDns &&
                (settings.ServerIPv4s.IsEmptyOrWithNulls() || settings.ServerIPv6s.IsEmptyOrWithNulls()))
            {
                settings.UseCustomDns = false;
            }

            // A stored number outside the enum, such as 7, falls back to IPv4.
            if (!Enum.IsDefined(typeof(ServerIpVersionType), settings.ServerIpVersion))
            {
                settings.ServerIpVersion = ServerIpVersionType.IPv4;
            }

            return settings;
        }

        private static Settings CreateProfile(string version)
        {
            // New profile file must be created
            var settings = new Settings();
            settings.Version = version;
            settings.AutoConnectOnProgramStart = true;

            return settings;
        }

        /// <summary>
        /// Returns true only when both group ids are non-empty.
        /// </summary>
        public bool IsConfigured()
        {
            if (string.IsNullOrEmpty(Settings.SelectedGroupId))
            {
                return false;
            }

            return !string.IsNullOrEmpty(Settings.LAST_USED_SERVER_GROUP_ID);
        }

        public void Save()
        {
            // Keeps concurrent Save calls on this instance from writing the file at the same time.
            lock (ConfigFileLock)
            {
                JsonHelper.SerializeToFile(Settings, ConfigFile);
            }
        }

        public string ExportSettings()
        {
            // Serializing and then deserializing yields a separate copy, so nulling its properties
            // below never changes Settings.
            Settings settings = JsonHelper.DeserializeFromBytes<Settings>(JsonHelper.SerializeToBytes(Settings));
            foreach (var property in settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead) continue;
                if (!property.CanWrite) continue;
                if (property.IsSpecialName) continue;
                // Only properties that carry SettingsSaverIgnoreAttribute get past this check and
                // are cleared.
                if (property.GetCustomAttributes(typeof(SettingsSaverIgnoreAttribute), false).Length == 0) continue;

                property.SetValue(settings, null, null);
            }

            return JsonHelper.SerializeToString(settings);
        }
    }
}
