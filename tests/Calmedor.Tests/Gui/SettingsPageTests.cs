using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Navigation.Context;
using App.ServiceClient;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.ViewModels;
using Moq;
using Xunit;
using MainWindowViewModel = global::VpnClient.MainWindowViewModel;
using SettingsViewModel = global::SettingsPage.ViewModels.SettingsViewModel;

namespace Calmedor.Tests.Gui
{
    /// <summary>
    /// The settings page as the main window opens it; leaving the page saves it and hands the
    /// service settings to ClientApp.ApplyServiceInterfaceSettings, whose service channel is faked.
    /// </summary>
    [Collection("GUI")]
    public class SettingsPageTests
    {
        private static readonly VpnProtocol[] Protocols =
            { VpnProtocol.Automatic, VpnProtocol.IKEv2, VpnProtocol.OpenVpn, VpnProtocol.SoftEther, VpnProtocol.SSTP, VpnProtocol.WireGuard };

        private readonly Settings settings = new Settings
        {
            VpnType = VpnProtocol.Automatic,
            ServerDetails = GuiContext.Account(null)
        };
        private readonly Mock<AppConfiguration.IAppConfiguration> appSettings;
        private readonly Mock<IClientServices> context;
        private ServiceSettings sent;

        public SettingsPageTests()
        {
            appSettings = GuiContext.CreateForSettings(settings, Protocols, s => sent = s, out context);
            appSettings.Setup(c => c.GetFilePath()).Returns("settings.json");
        }

        private SettingsViewModel OpenSettings(object tab)
        {
            var window = new MainWindowViewModel(context.Object);
            window.ShowPage(CalmeDorPages.Settings, tab);
            return Assert.IsType<SettingsViewModel>(window.CurrentViewModel);
        }

        private SettingsViewModel OpenPage() => GuiContext.OpenSettingsPage(context.Object);

        [Fact]
        public void ChangesAreSavedWhenThePageIsLeftAndTheServiceGetsThem()
        {
            var page = OpenPage();
            page.Settings.BindVpn = false;
            page.Settings.LimitConnectionToVpn = false;
            page.Settings.AvoidDnsLeaks = true;
            page.Settings.UseCustomMtu = true;
            page.Settings.Mtu = 1300;
            page.KillSwitchWhitelistRaw = "a.example" + Environment.NewLine + Environment.NewLine + "  b.example ";
            page.SelectedProtocol = page.VpnProtocols.Single(p => p.Protocol == VpnProtocol.IKEv2);
            page.Settings.Dns2 = " ";
            page.Settings.Dns2IPv6 = "2001:DB8::1";

            page.Dispose();

            appSettings.Verify(c => c.Save());
            Assert.Equal(VpnProtocol.IKEv2, settings.VpnType);
            Assert.Equal(new[] { "a.example", "b.example" }, settings.KillswitchWhitelist);
            // A lone secondary DNS server becomes the primary one.
            Assert.Null(settings.Dns2);
            Assert.Equal("2001:db8::1", settings.DnsIPv6);
            Assert.Null(settings.Dns2IPv6);
            Assert.False(sent.BindVpn);
            Assert.False(sent.LimitConnectionToVpn);
            Assert.True(sent.AvoidDnsLeaks);
            Assert.Equal(1300, sent.VpnAdapterMtu);
            Assert.Equal(new[] { "a.example", "b.example" }, sent.KillSwitchWhitelist);
            // The protocol and the DNS servers go with each connect; the service also reads the client's settings file.
            Assert.Equal("settings.json", sent.ClientSettings);
        }

        [Fact]
        public void FallbackListMovesUpAndDownIsSavedInItsOrderAndResetsToDefault()
        {
            var page = OpenPage();
            var ikev2 = page.AvailableProtocols.Single(p => p.Protocol == VpnProtocol.IKEv2);
            var openVpn = page.AvailableProtocols.Single(p => p.Protocol == VpnProtocol.OpenVpn);
            var sstp = page.AvailableProtocols.Single(p => p.Protocol == VpnProtocol.SSTP);
            foreach (var protocol in new[] { ikev2, openVpn, sstp })
                page.CommandMoveProtocolToFallback.Execute(protocol);
            Assert.DoesNotContain(ikev2, page.AvailableProtocols);

            page.CommandFallbackUp.Execute(sstp);
            page.CommandFallbackUp.Execute(sstp);
            page.CommandFallbackUp.Execute(sstp);
            page.CommandFallbackDown.Execute(openVpn);
            Assert.Equal(new[] { sstp, ikev2, openVpn }, page.FallbackProtocols);

            page.CommandRemoveProtocolFromFallback.Execute(ikev2);
            Assert.Contains(ikev2, page.AvailableProtocols);
            page.Dispose();
            Assert.Equal(new[] { VpnProtocol.SSTP, VpnProtocol.OpenVpn }, settings.CustomFallback.ToArray());

            page = OpenPage();
            // The page lists the fallback protocols in the order they were saved in.
            Assert.Equal(new[] { VpnProtocol.SSTP, VpnProtocol.OpenVpn }, page.FallbackProtocols.Select(p => p.Protocol).ToArray());
            page.CommandRestoreDefaultFallback.Execute(null);
            Assert.Empty(page.FallbackProtocols);
            Assert.Equal(new[] { VpnProtocol.IKEv2, VpnProtocol.OpenVpn, VpnProtocol.SoftEther, VpnProtocol.SSTP },
                page.AvailableProtocols.Select(p => p.Protocol).ToArray());
        }

        /// <summary>WireGuard needs the plan's flag; without it the page offers the upgrade and keeps the choice it had.</summary>
        [Fact]
        public void AProtocolThePlanDoesNotIncludeCannotBeChosen()
        {
            var page = OpenPage();
            var wireGuard = page.VpnProtocols.Single(p => p.Protocol == VpnProtocol.WireGuard);
            Assert.False(wireGuard.Enable);
            Assert.DoesNotContain(wireGuard, page.AvailableProtocols);

            page.SelectedProtocol = wireGuard;

            Assert.Equal(VpnProtocol.Automatic, page.SelectedProtocol.Protocol);
            page.Dispose();
            Assert.Equal(VpnProtocol.Automatic, settings.VpnType);
        }

        [Fact]
        public void ResetPutsTheDefaultsBackButKeepsTheLanguage()
        {
            settings.LanguageCodeTwoLetter = "de-DE";
            settings.AutoStart = false;
            settings.Mtu = 1200;
            var page = OpenPage();
            bool? autoStart = null;
            settings.AutoStartChanged += (sender, value) => autoStart = value;

            page.CommandResetSettings.Execute(null);
            page.Dispose();

            Assert.True(settings.AutoStart);
            // AutoStartService writes the start-up shortcut on this event.
            Assert.True(autoStart);
            Assert.Equal(1400, settings.Mtu);
            Assert.Equal("de-DE", settings.LanguageCodeTwoLetter);
        }

        [Fact]
        public void ALanguagePickedIsAppliedAtOnceAndTheAccountDataReloadedOnSave()
        {
            var page = OpenPage();

            page.SelectedLanguage = new System.Globalization.CultureInfo("de-DE");

            context.Verify(c => c.GetLocalization().SetLanguage("de-DE"));
            page.Dispose();
            Assert.Equal("de-DE", settings.LanguageCodeTwoLetter);
            context.Verify(c => c.AccountDataLoader.SetConnectionState(false, true, 0));
        }

        /// <summary>A message link or the side menu names the tab.</summary>
        [Theory]
        [InlineData("KillSwitch", 6)]
        [InlineData("protocol", 7)]
        public void SettingsOpenOnTheTabTheyAreAskedFor(string tab, int index)
        {
            Assert.Equal(index, OpenSettings(tab).SelectedTab);
        }

        /// <summary>The start-up check says nothing of an offer the user closes, unless it is mandatory: then the application quits.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AMandatoryUpdateCannotBeSkipped(bool mandatory)
        {
            var release = new Releases.ReleaseInfo { Version = "3.9.0.0", DeprecatedVersions = mandatory ? new[] { "3.8.1.0" } : null };
            context.Setup(c => c.GetClientSession().GetReleaseInfo()).Returns(release);
            var updater = new AppUpdater.UpdateChecker2(context.Object);
            Calmedor.GUI.Core.UpdateInfo offer = null;
            updater.StatusChanged += (sender, e) => offer = e.GetSender();
            var busy = new System.Collections.Generic.List<bool>();
            updater.BusyChanged += (sender, e) => busy.Add(updater.IsBusy);

            await updater.CheckForUpdatesAsync(false);

            Assert.True(updater.UpdateAvailable);
            // The check raises BusyChanged as it starts, and as it ends unless the update is mandatory.
            Assert.True(busy[0]);
            Assert.Equal(mandatory, busy.Last());
            Assert.Equal(new Version(3, 9, 0, 0), offer.NewVersion);
            Assert.Equal(!mandatory, new UpdateChecker.UpdateNotifier(offer, context.Object).NonMandatoryUpdateAvailable);
            context.Verify(c => c.RefreshState(), mandatory ? Times.Once() : Times.Never());
        }

        [Fact]
        public void AScriptWhoseFileChangedIsKeptOutUntilItIsConfirmed()
        {
            var store = new SettingsProtection.SettingsProtector(settings);
            var path = Path.Combine(TempDir.Create(), "on.cmd");
            File.WriteAllText(path, "echo chosen");
            var chosen = KillSwitchScripts.ScriptRunner.ComputeFileHash(path);
            var credentials = store.LoadCredentials();
            credentials.Server = chosen;
            store.Protect(credentials);
            settings.CustomScripts.KillSwitchOn.Path = path;
            File.WriteAllText(path, "echo changed");

            var scripts = new KillSwitch.KillSwitchViewModel(settings.CustomScripts, store);
            Assert.True(scripts.KillSwitchOnVM.HashesNotEquals);
            scripts.ApplyKillSwitches();
            // The kept hash no longer matches the file, so the script runner skips it.
            Assert.Equal(chosen, store.LoadCredentials().Server);

            scripts.KillSwitchOnVM.CommandConfirmRecalculateHashes.Execute(null);
            scripts.ApplyKillSwitches();

            Assert.False(scripts.KillSwitchOnVM.HashesNotEquals);
            Assert.Equal(KillSwitchScripts.ScriptRunner.ComputeFileHash(path), store.LoadCredentials().Server);
            Assert.NotEqual(chosen, store.LoadCredentials().Server);
        }

        /// <summary>
        /// A script confirmed on the page is kept when it is left, with nothing else changed, and the
        /// kill switch runs it. Its file is closed once hashed, so it can be changed at once.
        /// </summary>
        [Fact]
        public void AScriptConfirmedOnThePageIsKeptWithNothingElseChangedAndRuns()
        {
            // A first visit puts the page's own values in (the OpenVPN port's range), so the second changes nothing else.
            OpenPage().Dispose();
            appSettings.Invocations.Clear();
            var store = new SettingsProtection.SettingsProtector(settings);
            appSettings.Setup(c => c.GetConfigStore()).Returns(store);
            var path = Path.Combine(TempDir.Create(), "on.cmd");
            File.WriteAllText(path, "echo chosen");
            var credentials = store.LoadCredentials();
            credentials.Server = KillSwitchScripts.ScriptRunner.ComputeFileHash(path);
            store.Protect(credentials);
            File.WriteAllText(path, "echo changed");
            settings.CustomScripts.KillSwitchOn.Path = path;
            settings.CustomScripts.KillSwitchOn.Enable = true;

            var page = OpenPage();
            page.KillSwitchScriptsVM.KillSwitchOnVM.CommandConfirmRecalculateHashes.Execute(null);
            page.Dispose();

            Assert.Equal(KillSwitchScripts.ScriptRunner.ComputeFileHash(path), store.LoadCredentials().Server);
            appSettings.Verify(c => c.Save());
            var progress = new Mock<App.Reporting.IProgressReporter>();
            KillSwitchScripts.ScriptRunner.EnableKillSwitch(appSettings.Object, progress.Object);
            // Past the hash check; the file types the launcher takes are hidden strings, so the launch
            // itself ends in its error here.
            progress.Verify(p => p.ProgressChanged(100, "#14614"));
        }
    }
}
