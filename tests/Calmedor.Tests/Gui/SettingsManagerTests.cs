using System.IO;
using Calmedor.ComLib;
using Calmedor.Common;
using Xunit;
using SettingsManager = global::Core.Configuration.SettingsManager;

namespace Calmedor.Tests.Gui
{
    [Collection("GUI")]
    public class SettingsManagerTests
    {
        [Fact]
        public void SavesAndReloadsTheUserSettings()
        {
            GuiContext.RunOnWindows8OrGreater(true);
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
            GuiContext.RunOnWindows8OrGreater(false);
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
            GuiContext.RunOnWindows8OrGreater(true);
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
            // The file that could not be read is kept beside it.
            Assert.Equal("{ not json", File.ReadAllText(path + ".bak"));
        }
    }
}
