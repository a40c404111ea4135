using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using App.Eventing;
using App.Navigation.Context;
using App.Servers.Events;
using App.Vpn;
using Calmedor.ComLib;
using Calmedor.Common.GUI.Helpers;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Moq;
using Xunit;

namespace Calmedor.Tests.Gui
{
    /// <summary>
    /// The settings page's auto-connect, split tunnelling, Stealth Guard, Lab, browsers and support tabs, with
    /// the services behind them: the services hub is faked, the settings are real.
    /// </summary>
    [Collection("GUI")]
    public class SettingsTabsTests
    {
        private readonly Settings settings = new Settings
        {
            VpnType = VpnProtocol.Automatic,
            ServerDetails = GuiContext.Account(null)
        };
        private readonly Mock<AppConfiguration.IAppConfiguration> appSettings;
        private readonly Mock<IClientServices> context;
        private ServiceSettings sent;

        public SettingsTabsTests()
        {
            appSettings = GuiContext.CreateForSettings(settings, new[] { VpnProtocol.Automatic, VpnProtocol.IKEv2 }, s => sent = s, out context);
        }

        private static Projects.WorkspaceItem AppEntry(string name) => new Projects.WorkspaceItem { Name = name, Path = Path.Combine(Path.GetTempPath(), name + ".exe") };

        /// <summary>
        /// A joined network gets the action the auto-connect tab set for it: a known network its own, else
        /// the secure or the open Wi-Fi default. "Ask" raises the event MainWindow2 opens the prompt on.
        /// </summary>
        [Fact]
        public void AutoConnectTakesTheActionSetForTheNetworkJoined()
        {
            var options = settings.AutoConnectSettings;
            options.IsActive = true;
            options.SecureWifi = AutoConnectDefaultAction.EnableVpn;
            options.InSecureWifi = AutoConnectDefaultAction.Ask;
            options.SavedWiFiNetworks.Add(new WifiNetworks.WifiNetwork { Ssid = "Home", IsEncrypted = true, Action = AutoConnectDefaultAction.DisableVpn });
            appSettings.Setup(c => c.HasChanges()).Returns(true);
            context.Setup(c => c.ConnectManager.GetConnectionState()).Returns(ConnectionState.Disconnected);
            context.Setup(c => c.GetNetworkTracker().Current).Returns(new NetworkInfo { HostName = "nl1.vpn.test" });
            EventHandler<ValuePairEventArgs<IVpnConnection>> onChannel = null;
            context.Setup(c => c.ServiceInterface.AddConnectionHandler(It.IsAny<EventHandler<ValuePairEventArgs<IVpnConnection>>>()))
                .Callback<EventHandler<ValuePairEventArgs<IVpnConnection>>>(h => onChannel = h);
            var handler = new AutoConnect.NetworkChangeHandler(context.Object);
            WifiChangedEventArgs asked = null;
            handler.AddServerChangedHandler((sender, e) => asked = e);
            var channel = new Mock<IVpnConnection>();
            onChannel(null, new ValuePairEventArgs<IVpnConnection>(null, channel.Object));

            void Join(string ssid, bool secure) => channel.Raise(c => c.NetworkChanged += null, channel.Object,
                new NetworkChangeInfo { NetworkInterfaceType = NetworkInterfaceType.Wireless80211, WifiInfo = new WifiInfo { Ssid = ssid, IsSecure = secure } });

            Join("Cafe", true);
            context.Verify(c => c.ConnectManager.ConnectAsync("nl1.vpn.test", null, VpnProtocol.Automatic, false, 0, null));
            Assert.Null(asked);

            Join("Airport", false);
            Assert.Equal("Airport", asked.WifiInfo.Ssid);

            Join("Home", true);
            context.Verify(c => c.ConnectManager.DisconnectAsync(false));
            context.Verify(c => c.ConnectManager.ConnectAsync(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<VpnProtocol>(), It.IsAny<bool>(), It.IsAny<int>(), It.IsAny<int?>()), Times.Once());
        }

        /// <summary>
        /// The split tunnelling tab's mode and the page's app lists go to the service in FirewallParams when
        /// the page is left. The lists are filled as the app picker leaves them: an app row names WPF's
        /// ImageSource, which Mono cannot load, so no row is shown here.
        /// </summary>
        [Fact]
        public void SplitTunnellingModeAndAppListsReachTheService()
        {
            var page = GuiContext.OpenSettingsPage(context.Object);
            var refreshed = new System.Collections.Generic.List<string>();
            page.PropertyChanged += (sender, e) => refreshed.Add(e.PropertyName);
            var tab = page.SplitTunnelingVM;

            tab.IsModeBlacklistedChecked = true;
            Assert.True(tab.IsAppsVisible);
            Assert.True(tab.IsEmptyBlacklistedVisible);
            page.Settings.SplitTunneling.Blacklisted.Add(AppEntry("game"));
            page.Settings.SplitTunneling.Whitelisted.Add(AppEntry("mail"));
            tab.ExcludeIPRangesRaw = "10.0.0.0/8" + Environment.NewLine + " 192.168.1.1-192.168.1.9 " + Environment.NewLine;
            // Limit to VPN, offered only without split tunnelling, is refreshed.
            Assert.Contains(string.Empty, refreshed);
            Assert.False(page.CanLimitConnectionToVpn);
            page.Dispose();

            var firewall = sent.FirewallParams;
            Assert.Equal(SplitTunnelMode.Blacklisted, firewall.Mode);
            Assert.Equal(new[] { AppEntry("game").Path }, firewall.BlacklistedApps);
            Assert.Equal(new[] { AppEntry("mail").Path }, firewall.WhitelistedApps);
            Assert.Equal(new[] { "10.0.0.0/8", "192.168.1.1-192.168.1.9" }, firewall.ExcludeIPRanges);
        }

        /// <summary>
        /// Stealth Guard's three choices are the two limits of the split tunnelling settings; a radio button
        /// cleared by another choice changes nothing. The choice reaches the service when the page is left.
        /// </summary>
        [Fact]
        public void StealthGuardChoicesMapToTheirSettings()
        {
            var page = GuiContext.OpenSettingsPage(context.Object);
            var stealthGuard = page.StealthGuardSettingsVM;
            var rules = page.Settings.SplitTunneling;
            Assert.True(stealthGuard.DisableStealthGuard);

            stealthGuard.FirewallOn = true;
            Assert.Equal((true, false), (rules.LimitConnectivityToVpn, rules.LimitAppsToVpn));
            stealthGuard.LimitAppsToVpn = true;
            stealthGuard.FirewallOn = false;
            Assert.Equal((false, true), (rules.LimitConnectivityToVpn, rules.LimitAppsToVpn));
            Assert.True(stealthGuard.LimitAppsToVpnVM.IsEmptyList);
            stealthGuard.DisableStealthGuard = true;
            Assert.Equal((false, false), (rules.LimitConnectivityToVpn, rules.LimitAppsToVpn));

            stealthGuard.LimitAppsToVpn = true;
            page.Dispose();
            Assert.True(sent.FirewallParams.LimitAppsToVpn);
            Assert.False(sent.FirewallParams.LimitConnectivityToVpn);
            Assert.True(settings.SplitTunneling.LimitAppsToVpn);
        }

        /// <summary>The Lab tab's feedback opens the Support tab; the Browsers tab opens the extension pages.</summary>
        [Fact]
        public void LabFeedbackOpensSupportAndTheBrowserLinksOpenTheExtensionPages()
        {
            var page = GuiContext.OpenSettingsPage(context.Object);

            page.CommandFastProxyFeedback.Execute(null);
            page.CommandChromeExtension.Execute(null);
            page.CommandFirefoxExtension.Execute(null);

            Assert.Equal(8, page.SelectedTab);
            context.Verify(c => c.GetInstallerLauncher().Install(global::App.Installer.InstallOptions.ChromeExtension, null));
            context.Verify(c => c.GetInstallerLauncher().Install(global::App.Installer.InstallOptions.FirefoxExtension, null));
        }

        /// <summary>The connection log the main window hands the settings page, over the service's log channel.</summary>
        private App.ConnectionLog.ILogSession OpenConnectionLog(string folder, out ILogCallback channel, out System.Collections.Generic.List<(string, bool)> lines)
        {
            context.Setup(c => c.GetAppDataFolder()).Returns(folder);
            context.Setup(c => c.ServiceInterface.GetLogFolder()).Returns("S1");
            var log = new global::Calmedor.Service.Log();
            channel = log;
            context.Setup(c => c.ServiceInterface.Log).Returns(log);
            var window = new global::VpnClient.MainWindowViewModel(context.Object);
            window.ShowPage(Calmedor.ViewModels.CalmeDorPages.Settings);
            var session = ((App.Settings.ISettingsVM)window.CurrentViewModel).ConnectionLogVM;
            var shown = lines = new System.Collections.Generic.List<(string, bool)>();
            session.OnAddLine += (sender, e) => shown.Add((e.Label, e.IsEnabled));
            return session;
        }

        /// <summary>
        /// The Support tab's connection log, as the main window hands it to the settings page: the service
        /// log file from the line that opened this logging session, then each entry of the log channel as it
        /// comes, until the page is left.
        /// </summary>
        [Fact]
        public async Task TheConnectionLogShowsNewLinesAsTheyArrive()
        {
            var folder = TempDir.Create();
            File.WriteAllLines(Path.Combine(folder, "#2616"), new[] { "earlier session", "Started new logging session with id: S1", "service ready" });
            var log = OpenConnectionLog(folder, out var channel, out var lines);

            await log.EnableLogOutputAsync();
            var connected = new LogEntry { Message = "connected", Level = Calmedor.ComLib.LogLevel.Info, LoggerName = "Connection" };
            channel.MessagesLogged(new[] { connected, new LogEntry { Message = "id: S1" } });
            log.DisableLogOutput();
            channel.MessagesLogged(new[] { new LogEntry { Message = "after the page" } });

            Assert.Equal(new[] { ("Started new logging session with id: S1", false), ("service ready", false), (connected.ToString(), true) }, lines);
        }

        /// <summary>Without the service's log file, the entries of the log channel still show.</summary>
        [Fact]
        public async Task WithoutTheServiceLogFileTheConnectionLogStillShowsLiveEntries()
        {
            var log = OpenConnectionLog(TempDir.Create(), out var channel, out var lines);

            await log.EnableLogOutputAsync();
            var connected = new LogEntry { Message = "connected", Level = Calmedor.ComLib.LogLevel.Info, LoggerName = "Connection" };
            channel.MessagesLogged(new[] { connected });

            Assert.Equal(new[] { (connected.ToString(), true) }, lines);
        }

        /// <summary>
        /// The Support tab's ticket: the form's e-mail rule (EmailRule) keeps a ticket without an address
        /// from being sent; a good one goes through the report sender with the log files attached. The form's
        /// submit names WPF's message box types, which Mono cannot load: the ticket is handed to
        /// SupportCommand as ContactSupportViewModel fills it.
        /// </summary>
        [Fact]
        public async Task ASupportTicketNeedsAnEmailAndIsSentWithItsLogs()
        {
            Assert.False(EmailValidatorHelper.Validate(string.Empty));
            Assert.True(EmailValidatorHelper.Validate("me@example.com"));
            // The log folder's and the log files' names are hidden strings, given by the holder.
            var folder = TempDir.Create();
            Directory.CreateDirectory(Path.Combine(folder, "#2844"));
            File.WriteAllText(Path.Combine(folder, "#2844", "#6628"), "service started");
            context.Setup(c => c.GetAppDataFolder()).Returns(folder);
            appSettings.Setup(c => c.GetFilePath()).Returns("settings.json");
            System.Collections.Generic.IDictionary<string, string> attached = null;
            context.Setup(c => c.GetAuthenticationService().Authenticate("me@example.com", "It does not connect.", "#31826",
                    It.IsAny<System.Collections.Generic.IDictionary<string, string>>(), null, It.IsAny<string>()))
                .Callback<string, string, string, System.Collections.Generic.IDictionary<string, string>, string, string>((e, m, t, files, s, u) => attached = files)
                .Returns(true);
            var ticket = new SupportTickets.SupportTicket { Email = "me@example.com", Message = "It does not connect.", TicketType = Calmedor.Services.SupportTicketType.Issue };
            ticket.SetUrgent(true);

            await new Client.SupportDiagnostics.SupportCommand(context.Object).SendAsync(ticket, System.Threading.CancellationToken.None, Mock.Of<App.Reporting.IProgressReporter>());

            Assert.Equal("service started", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(attached["#32014"])));
        }

        /// <summary>The excluded ranges box takes a list only when every line is an address, a network or a range of two addresses (IpAddressRule).</summary>
        [Fact]
        public void AnInvalidIpRangeIsRefused()
        {
            var nl = Environment.NewLine;
            Assert.True(IPAddressesListValidatorHelper.Validate("10.0.0.1" + nl + "10.0.0.0/8" + nl + "10.1.0.1 - 10.1.0.9"));
            Assert.False(IPAddressesListValidatorHelper.Validate("10.0.0.1" + nl + "10.1.0.1-gateway"));
            Assert.False(IPAddressesListValidatorHelper.Validate("10.0.0.0/33"));
            Assert.False(IPAddressesListValidatorHelper.Validate("10.0.0.1-10.0.0.5-10.0.0.9"));
        }
    }
}
