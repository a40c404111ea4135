using System;
using System.Net.NetworkInformation;
using App.Eventing;
using App.Navigation.Context;
using App.Servers.Events;
using App.Vpn;
using Calmedor.ComLib;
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
            ServerDetails = new App.Servers.ServerDetails { Flags = new System.Collections.Generic.List<string>() }
        };
        private readonly Mock<AppConfiguration.IAppConfiguration> appSettings;
        private readonly Mock<IClientServices> context;

        public SettingsTabsTests()
        {
            appSettings = GuiContext.Create(settings, out var services);
            context = Mock.Get(services);
            GuiContext.RunUiInline();
        }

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
    }
}
