using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using App.ConnectionEvents;
using App.Eventing;
using App.Login.ViewModels;
using App.Navigation.Context;
using App.Pricing;
using App.MainForm;
using App.Servers;
using App.Shell;
using App.Upgrades;
using App.Vpn;
using App.VpnClient;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using Moq;
using SettingsProtection;
using Xunit;
using MainWindowViewModel = global::VpnClient.MainWindowViewModel;
using StringResources = global::ResourceLoader.StringResources;

namespace Calmedor.Tests.Gui
{
    [Collection("GUI")]
    public class MainPageTests
    {
        // The account flags the server sends are hidden strings; the holder gives them.
        private static readonly string MetersTraffic = StringResources.GetString(28604);

        [Fact]
        public async Task AConnectReachesTheServiceAndItsStateCallbackReachesTheMainPage()
        {
            GuiContext.RunUiInline();
            GuiContext.RunOnWindows8OrGreater(true);
            var settings = new Settings { Username = "user", VpnType = VpnProtocol.IKEv2, ServerDetails = GuiContext.Account(new UpgradeOptions(), GuiContext.CanConnect) };
            var appSettings = GuiContext.Create(settings, out var services);
            // The protected store's first field holds the password a connect sends.
            var store = new SettingsProtector(settings);
            store.StoreUsername("secret");
            appSettings.Setup(c => c.GetConfigStore()).Returns(store);
            var context = Mock.Get(services);

            // The service's ".Connection" channel, behind the GUI's callback object, as
            // ServiceConnector hands it to the connect manager.
            var service = new Mock<IConnection>();
            var channel = new VpnConnectionClient.VpnConnection2(Mock.Of<Calmedor.Common.Logging.ILogger>());
            channel.SetInner(service.Object);
            EventHandler<ValuePairEventArgs<IVpnConnection>> onChannel = null;
            context.Setup(c => c.ServiceInterface.AddConnectionHandler(It.IsAny<EventHandler<ValuePairEventArgs<IVpnConnection>>>()))
                .Callback<EventHandler<ValuePairEventArgs<IVpnConnection>>>(h => onChannel = h);
            context.Setup(c => c.ServiceInterface.Connection).Returns(channel);
            var manager = new VpnClientCore.VpnConnectionManager(services);
            context.Setup(c => c.ConnectManager).Returns(manager);
            onChannel(null, new ValuePairEventArgs<IVpnConnection>(null, channel));
            context.Setup(c => c.GetNetworkTracker().Current).Returns(new NetworkInfo { Id = 3, HostName = "nl1.vpn.test" });
            EventHandler<IpInfo> onIp = null;
            context.Setup(c => c.IPFetcher.AddStatusChanged(It.IsAny<EventHandler<IpInfo>>())).Callback<EventHandler<IpInfo>>(h => onIp = h);

            var page = new StatusBarViewModel(Mock.Of<INavigationService>(n => n.Context == services));
            await page.ConnectInternalAsync(true);

            service.Verify(s => s.Connect(It.Is<ConnectOptions>(o =>
                o.Server == "nl1.vpn.test" && o.Protocol == VpnProtocol.IKEv2 && o.Username == "user")));
            Assert.Equal(3, settings.SelectedServerId);
            Assert.Equal(ConnectionState.Connecting, page.ConnectionState);

            ((IConnectionCallback)channel).ConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
            Assert.True(page.IsConnected);
            Assert.Equal(ConnectionState.Connected, manager.GetConnectionState());

            // The connect refetches the public address; once it arrives, it shows.
            var raised = new List<string>();
            page.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            onIp(null, new IpInfo { Ip = "203.0.113.7" });
            Assert.True(page.ShowIP);
            Assert.Equal(new[] { "IPAddress", "ShowIP" }, raised.FindAll(n => n == "IPAddress" || n == "ShowIP"));
        }

        [Fact]
        public void LogoutWhileConnectedWaitsForTheDisconnect()
        {
            GuiContext.RunUiInline();
            var settings = new Settings { AccessToken = "token", Username = "user", IntroCompleted = true, ServerDetails = GuiContext.Account(new UpgradeOptions(), GuiContext.CanConnect) };
            settings.Favorites.Add(7);
            var appSettings = GuiContext.Create(settings, out var services);
            appSettings.Setup(c => c.GetConfigStore()).Returns(new SettingsProtector(settings));
            var vpn = new Mock<IVpnClient>();
            vpn.Setup(v => v.GetConnectionState()).Returns(ConnectionState.Connected);
            Mock.Get(services).Setup(c => c.ConnectManager).Returns(vpn.Object);
            var window = new MainWindowViewModel(services);

            window.Logout();

            vpn.Verify(v => v.DisconnectAsync(false));
            Assert.Equal("token", settings.AccessToken);
            var page = Assert.IsType<StatusBarViewModel>(window.CurrentViewModel);
            Assert.Equal(ResourceNames.DisconnectingBeforeLogoutWarning.ToString(), page.CurrentNotificationVM.Text);

            vpn.Setup(v => v.GetConnectionState()).Returns(ConnectionState.Disconnected);
            var disconnected = new ConnectionStateEventArgs();
            disconnected.SetState(ConnectionState.Disconnected);
            vpn.Raise(v => v.ConnectionStateChanged += null, disconnected);

            Mock.Get(services.GetClientSession()).Verify(s => s.Logout());
            Assert.Equal("", settings.AccessToken);
            Assert.Empty(settings.Favorites);
            Assert.Null(settings.Username);
            Assert.IsType<LoginViewModel>(window.CurrentViewModel);
        }

        [Fact]
        public void AnUpdateWhoseStartThrowsLeavesTheUpdaterFreeForTheNextOne()
        {
            var settings = new Settings();
            GuiContext.Create(settings, out var services);
            var context = Mock.Get(services);
            context.Setup(c => c.GetClientSession().GetSoftEtherArchive()).Returns(new Archives.ArchiveInfo { Archive = "a", Sha256 = "h" });
            var calls = 0;
            var connection = new Mock<IVpnConnection>();
            connection.Setup(c => c.BeginUpdateSoftEtherVpn("a", "h")).Callback(() => Interlocked.Increment(ref calls)).Throws(new CommunicationException());
            context.Setup(c => c.ServiceInterface.Connection).Returns(connection.Object);
            var updater = new App.Vpn.Controllers.VpnConnectController(services);

            settings.ServerDetails = GuiContext.Account(new UpgradeOptions(), GuiContext.CanConnect);
            Assert.True(SpinWait.SpinUntil(() => calls == 1 && !updater.IsBusy, 5000));

            // The first update's task may still be ending: the account is resent until a second call arrives.
            Assert.True(SpinWait.SpinUntil(() => { settings.ServerDetails = GuiContext.Account(new UpgradeOptions(), GuiContext.CanConnect); return calls >= 2; }, 5000));
        }

        /// <summary>
        /// The main page under a navigation whose pricing pages are a double: the upsell dialogs
        /// they open are WPF windows.
        /// </summary>
        private static StatusBarViewModel MainPage(IClientServices services, out Mock<IViewActions> pricing)
        {
            pricing = new Mock<IViewActions>();
            var navigation = new Mock<INavigationService>();
            navigation.Setup(n => n.Context).Returns(services);
            navigation.Setup(n => n.PricingPages).Returns(pricing.Object);
            return new StatusBarViewModel(navigation.Object);
        }

        [Fact]
        public void TrafficFillsTheMeterAndNearlyUsedUpDataOffersMoreOncePerConnection()
        {
            var settings = new Settings { ServerDetails = GuiContext.Account(new UpgradeOptions(), GuiContext.CanConnect, MetersTraffic) };
            settings.BandwidthStats.BandwidthAvailable = 200;
            var vpn = new Mock<IVpnClient>();
            GuiContext.Create(settings, out var services);
            Mock.Get(services).Setup(c => c.ConnectManager).Returns(vpn.Object);
            Mock.Get(services).Setup(c => c.GetNetworkTracker().Current).Returns(new NetworkInfo());
            var page = MainPage(services, out var pricing);
            var meter = (Calmedor.ViewModels.TrafficIndicatorVM)page.TrafficIndicatorVM;

            vpn.Raise(v => v.TrafficUpdated += null, this, new TrafficInfo { CurrentTrafficIn = 40UL << 20, CurrentTrafficOut = 10UL << 20 });
            Assert.Equal(25d, meter.ProgressValue);
            pricing.Verify(p => p.OnSecondaryAction(), Times.Never);

            // Less than a tenth left, and the session gives no expiry date: the offer opens once.
            vpn.Raise(v => v.TrafficUpdated += null, this, new TrafficInfo { CurrentTrafficIn = 190UL << 20 });
            vpn.Raise(v => v.TrafficUpdated += null, this, new TrafficInfo { CurrentTrafficIn = 195UL << 20 });
            Assert.Equal(97.5d, meter.ProgressValue);
            pricing.Verify(p => p.OnSecondaryAction(), Times.Once);
        }

        [Fact]
        public async Task AnUpgradeOnlyServerOpensPricingInsteadOfConnecting()
        {
            var settings = new Settings { ServerDetails = GuiContext.Account(new UpgradeOptions(), GuiContext.CanConnect) };
            GuiContext.Create(settings, out var services);
            var page = MainPage(services, out var pricing);
            var upgradeOnly = new NetworkInfo { Id = 9, HostName = "pro.vpn.test" };
            upgradeOnly.Tags.Add("pro-slot");

            await page.TryConnectToServerAsync(upgradeOnly, true);

            pricing.Verify(p => p.OnTertiaryAction());
            Mock.Get(services.ConnectManager).Verify(v => v.ConnectAsync(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<VpnProtocol>(), It.IsAny<bool>(), It.IsAny<int>(), It.IsAny<int?>()), Times.Never);
            Assert.NotEqual(9, settings.SelectedServerId);
        }
    }
}
