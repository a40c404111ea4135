using System;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography;
using ComLib.Extensions;
using Common;
using ComLib;
using Calmedor.Common;
using MachineIdentity;
using t22WfSPbPuoZvVWqWS6;

namespace vpnlib
{
    /// <summary>
    /// For a gui application: This is normally instantiated once
    ///     by instantiating the VpnController
    /// 
    /// For a service: This is instantiated once when the vpnservice starts
    /// Each time the gui application starts the VpnController class gets instantiated, 
    /// and it attaches to the already running vpnservice... and will initialize this class
    /// 
    /// Note: The gui application and the service are loading their own versions of this vpnlib.dll
    ///         (and there the static class will be initalized twice).
    ///         ==> Settings need to be passed over from the gui application to the service!
    /// </summary>
    public static class Configuration
    {
        static Configuration()
        {
            // init a static lock object
            _lock = new object();
        }

        private static string appfolder;
        static readonly object _lock;

        public static bool BindVpn { get; set; }
        public static bool LimitConnectionToVpn { get; set; }
        public static bool ReconnectIfConnectionDrops { get; set; }
        public static bool AvoidDnsLeak { get; set; }

        public static string AppDataFolder
        {
            get { return appfolder; }
            set
            {
                // Null is rejected before the lock is taken, and the current folder stays
                // unchanged.
                if (value == null)
                    throw new ArgumentNullException("appfolder-path is null");

                // The lock serializes concurrent setters, so the folder check, directory creation
                // and logger setup for one path cannot interleave with those for another.
                lock (_lock)
                {
                    // exit if the value has already been set and if its the same value
                    if (appfolder != null && value == appfolder)
                        return;

                    // set the appfolder
                    appfolder = value;

                    // create the appfolder if not existing
                    if (!Directory.Exists(value))
                        Directory.CreateDirectory(value);

                    SentryLogger.Me.InitBackupFolder(value);
                    // The lambda reads UserSettings each time it is called, so later assignments
                    // to UserSettings reach the logger without setting this folder again.
                    SentryLogger.Me.OnGetUserSettings = () => UserSettings;
                }
            }
        }
        public static int? VpnAdapaterMtu { get; set; }
        public static string UserSettings { get; set; }
        public static ComLib.TrafficMonitorParams TrafficMonitorParams { get; set; }

        // for internal use only
        public static string GetMachineId(string salt)
        {
            return (string)MachineIdentifier.GetHardwareId(salt);
        }

        // for internal use only
        public static void AllowSleepWhenRasManActive(bool value)
        {
            PathemHelper.AllowSleepWhenRasManActive = value;
        }

        // for internal use only
        public static void RestorBackups()
        {
            ObjectHelper.RestoreSettingsBackup();
            // This runs only if the settings restore above returns without throwing.
            BindingStateBackuper.RestoreBackup();
        }
    }
}
