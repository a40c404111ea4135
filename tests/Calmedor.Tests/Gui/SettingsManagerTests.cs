using System.Collections;
using System.IO;
using System.Reflection;
using Calmedor.ComLib;
using Calmedor.Common;
using Xunit;
using SettingsManager = global::Core.Configuration.SettingsManager;

namespace Calmedor.Tests.Gui
{
    public class SettingsManagerTests
    {
        /// <summary>
        /// Mono on Linux has no VerifyVersionInfo, so the loader's Windows version check is answered
        /// here, as that Windows would answer it.
        /// </summary>
        private static void RunOnWindows8OrGreater(bool answer)
        {
            var checks = (IDictionary)typeof(OSVersionHelper)
                .GetField("helpers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var check = checks[OSVersionHelper.KnownOS.Windows8];
            check.GetType().GetMethod("SetResult").Invoke(check, new object[] { (bool?)answer });
        }

        [Fact]
        public void SavesAndReloadsTheUserSettings()
        {
            RunOnWindows8OrGreater(true);
            var path = Path.Combine(TempDir.Create(), "settings.json");

            var first = new SettingsManager(path, "3.8.1.0");
            first.Settings.AccessToken = "token";
            first.Settings.IntroCompleted = true;
            first.Settings.Favorites.Add(42);
            first.Settings.OpenVpnSettings.Adapter = OpenVpnAdapter.Wintun;
            first.Settings.UseFastProxy = true;
            first.Save();

            var reloaded = new SettingsManager(path, "3.8.1.0").Settings;
            Assert.Equal("token", reloaded.AccessToken);
            Assert.True(reloaded.IntroCompleted);
            Assert.Contains(42, reloaded.Favorites);
            Assert.Equal(OpenVpnAdapter.Wintun, reloaded.OpenVpnSettings.Adapter);
            Assert.True(reloaded.UseFastProxy);
        }

        [Fact]
        public void ReloadDropsValuesThatCannotApply()
        {
            RunOnWindows8OrGreater(false);
            var path = Path.Combine(TempDir.Create(), "settings.json");
            var first = new SettingsManager(path, "3.8.1.0");
            first.Settings.OpenVpnSettings.Adapter = OpenVpnAdapter.Wintun;
            first.Settings.UseFastProxy = true;
            first.Settings.UseCustomDns = true;
            first.Settings.Dns = "10.0.0.1";
            first.Settings.ServerIpVersion = (ServerIpVersionType)7;
            first.Save();

            var reloaded = new SettingsManager(path, "3.8.1.0").Settings;
            Assert.Equal(OpenVpnAdapter.TapWindows6, reloaded.OpenVpnSettings.Adapter);
            Assert.False(reloaded.UseFastProxy);
            Assert.False(reloaded.UseCustomDns);
            Assert.Equal(ServerIpVersionType.Unspecified, reloaded.ServerIpVersion);
            RunOnWindows8OrGreater(true);
        }

        [Fact]
        public void UnreadableFileStartsAgainFromDefaults()
        {
            var path = Path.Combine(TempDir.Create(), "settings.json");
            File.WriteAllText(path, "{ not json");

            var manager = new SettingsManager(path, "3.8.1.0");

            Assert.True(manager.Settings.FirstRun);
            Assert.Equal("3.8.1.0", manager.Settings.Version);
            Assert.Contains("\"FirstRun\":true", File.ReadAllText(path));
        }
    }
}
