using System;
using System.IO;
using Calmedor.Common;
using Calmedor.Common.Sentry;
using Calmedor.ComLib;

namespace Calmedor.VpnLib.Settings
{
    /// <summary>
    /// One user's engine settings: what the client sends through IConfiguration, kept in the user's store so
    /// that a boot without the client applies them too.
    /// </summary>
    public class Configuration
    {
        private readonly object syncRoot = new object();
        private string appDataFolder;

        public IConfigurationStore ConfigurationStore { get; set; }

        public bool BindVpn { get; private set; }
        public bool LimitConnectionToVpn { get; private set; }
        public bool ReconnectIfConnectionDrops { get; private set; }
        public bool AvoidDnsLeak { get; private set; }
        public int? VpnAdapaterMtu { get; private set; }
        public string[] KillSwitchWhitelist { get; private set; } = new string[0];
        public FirewallParams FirewallParams { get; private set; } = new FirewallParams();

        /// <summary>The client's own settings, sent with crash reports.</summary>
        public string UserSettings { get; private set; }

        public TrafficMonitorParams TrafficMonitorParams { get; set; }

        /// <summary>The adapter that reaches the internet outside the VPN; the adapter watchers set it.</summary>
        public IPublicNetworkAdapter PublicExternAdapter { get; set; }

        public string AppDataFolder => appDataFolder;

        public void SetSettings(ServiceSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            Apply(settings);
            ConfigurationStore?.Save(JsonHelper.SerializeToString(settings));
        }

        /// <summary>Applies the settings kept in the store, if any.</summary>
        public void LoadSettings()
        {
            string stored = ConfigurationStore?.Load();
            if (!string.IsNullOrEmpty(stored))
                Apply(JsonHelper.DeserializeFromString<ServiceSettings>(stored));
        }

        private void Apply(ServiceSettings settings)
        {
            BindVpn = settings.BindVpn;
            AvoidDnsLeak = settings.AvoidDnsLeaks;
            LimitConnectionToVpn = settings.LimitConnectionToVpn;
            ReconnectIfConnectionDrops = settings.ReconnectIfConnectionDrops;
            VpnAdapaterMtu = settings.VpnAdapterMtu;
            KillSwitchWhitelist = settings.KillSwitchWhitelist ?? new string[0];
            FirewallParams = settings.FirewallParams ?? new FirewallParams();
            if (settings.ClientSettings != null)
                UserSettings = settings.ClientSettings;
        }

        public void SetAppDataFolder(string folder)
        {
            if (folder == null)
                throw new ArgumentNullException(nameof(folder));

            lock (syncRoot)
            {
                if (folder == appDataFolder)
                    return;

                appDataFolder = folder;
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                SentryLogger.Me.InitBackupFolder(folder);
                SentryLogger.Me.OnGetUserSettings = () => UserSettings;
            }
        }
    }
}
