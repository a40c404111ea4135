/*
 * Keeps the application's settings in memory and persists them as JSON at the path passed in. The
 * constructor loads that file, or builds defaults when it is absent or yields null, then wraps the
 * result in a holder and writes it straight back, so a file exists after the first start. Save
 * writes under a lock, and ToRedactedJson blanks a copy so the live settings stay intact.
 */
using Calmedor.Configuration;
using JetBrains.Annotations;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Calmedor.Common;

namespace Calmedor.Model
{
    internal class AppSettings : ISettingsProvider
    {
        [NotNull] private readonly object _locker;
        [NotNull][ItemNotNull] private readonly string _path;
        [NotNull] private readonly Settings _settings;
        [NotNull] private readonly SettingsHolder _settingsHolder;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AppSettings([NotNull][ItemNotNull] string dir, [NotNull] string version)
        {
            _locker = new object();

            _settings = LoadSettings(dir, version);
            _settingsHolder = new SettingsHolder(_settings);
            _path = dir;
            // Save uses _path, so it must follow the assignment above.
            Save();
        }

        [NotNull]
        public Settings Settings
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _settings;
        }
        [NotNull] [MethodImpl(MethodImplOptions.NoInlining)] public SettingsHolder GetSettingsHolder() { return _settingsHolder; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [NotNull]
        private static Settings LoadSettings([NotNull][ItemNotNull] string dir, [NotNull] string version)
        {
            if (File.Exists(dir))
            {
                // A null result from the guarded read falls through to the defaults below.
                var st = Try.Catch(() => Common.JsonHelper.DeserializeFromFile<Settings>(dir), null);
                if (st != null)
                {
                    return st;
                }
            }

            // FirstRun is true only on this path, never for settings read from disk.
            return new Settings
            {
                Version = version,
                ConnectToBest = true,
                FirstRun = true
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasCredentials()
        {
            // Both values must be non-empty: a username with an empty password gives false.
            if (!string.IsNullOrEmpty(Settings.Username))
            {
                return !string.IsNullOrEmpty(Settings.Password);
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            // The lock keeps concurrent saves from interleaving writes to the same file.
            lock (_locker)
            {
                Common.JsonHelper.SerializeToFile(Settings, _path);
            }
        }

        [NotNull]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ToRedactedJson()
        {
            // A serialize-and-deserialize round trip gives a separate copy, so nulling its
            // properties below leaves Settings untouched.
            var settings = Common.JsonHelper.DeserializeFromBytes<Settings>(Common.JsonHelper.SerializeToBytes(Settings));
            
            var props = settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            for (var i = 0; i < props.Length; i++)
            {
                var prop = props[i];

                if (!prop.CanRead || !prop.CanWrite || prop.IsSpecialName)
                {
                    continue;
                }

                // Only writable properties marked with DescriptionAttribute are cleared; every
                // other property is serialized with its real value.
                if (prop.GetCustomAttributes(typeof(DescriptionAttribute), false).Length == 0)
                {
                    continue;
                }

                prop.SetValue(settings, null, null);
            }

            return Common.JsonHelper.SerializeToString(settings);
        }
    }
}
