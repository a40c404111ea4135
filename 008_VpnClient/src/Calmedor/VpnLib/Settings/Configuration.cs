using System;
using System.IO;
using Calmedor.Common;
using Calmedor.Common.Sentry;
using Calmedor.ComLib;
using SystemBackup;
using DnsProtection;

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
        private ServiceSettings settings = new ServiceSettings();
        private BackupSettings backup;

        public Configuration()
        {
            DnsLeakProtection = new DnsLeakProtection(this);
            NetworkAdapters = new NetworkAdapters { DnsLeakProtection = DnsLeakProtection };
        }

        /// <summary>Raised after new settings were applied.</summary>
        internal event EventHandler SettingsChanged;

        /// <summary>The adapters of the current VPN session.</summary>
        public NetworkAdapters NetworkAdapters { get; }

        internal DnsLeakProtection DnsLeakProtection { get; }

        public IConfigurationStore ConfigurationStore { get; set; }

        public bool BindVpn { get; private set; }
        public bool LimitConnectionToVpn { get; private set; }
        public bool ReconnectIfConnectionDrops { get; private set; }
        public bool AvoidDnsLeak { get; private set; }
        public int? VpnAdapaterMtu { get; private set; }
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

        /// <summary>The settings applied last.</summary>
        internal ServiceSettings GetSettings() => settings;

        /// <summary>
        /// What the engine changed on the machine and must undo (adapters' DNS servers, routes the kill switch
        /// added), kept in the user's folder so that a later run undoes it too.
        /// </summary>
        internal BackupSettings Backup
        {
            get
            {
                lock (syncRoot)
                {
                    if (backup == null)
                    {
                        string path = BackupPath;
                        backup = path != null && File.Exists(path) ? Try.Catch(() => JsonHelper.DeserializeFromString<BackupSettings>(File.ReadAllText(path)), null) : null;
                        backup = backup ?? new BackupSettings();
                    }
                    return backup;
                }
            }
        }

        internal void SaveBackup()
        {
            string path = BackupPath;
            if (path != null)
                File.WriteAllText(path, JsonHelper.SerializeToString(Backup));
        }

        private string BackupPath => appDataFolder == null ? null : Path.Combine(appDataFolder, "BackupSettings.json");

        private void Apply(ServiceSettings settings)
        {
            this.settings = settings;
            BindVpn = settings.BindVpn;
            AvoidDnsLeak = settings.AvoidDnsLeaks;
            LimitConnectionToVpn = settings.LimitConnectionToVpn;
            ReconnectIfConnectionDrops = settings.ReconnectIfConnectionDrops;
            VpnAdapaterMtu = settings.VpnAdapterMtu;
            FirewallParams = settings.FirewallParams ?? new FirewallParams();
            if (settings.ClientSettings != null)
                UserSettings = settings.ClientSettings;
            SettingsChanged?.Invoke(this, EventArgs.Empty);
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
                backup = null;
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                SentryLogger.Me.InitBackupFolder(folder);
                SentryLogger.Me.OnGetUserSettings = () => UserSettings;
            }
        }
    }
}
