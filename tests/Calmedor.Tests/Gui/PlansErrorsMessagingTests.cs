using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using App.Checkout2;
using App.Eventing;
using App.MainForm;
using App.Navigation.Context;
using App.Pricing;
using App.Servers;
using App.Shell;
using App.Upgrade2;
using App.Upgrades;
using App.Vpn;
using App.VpnClient;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.MessagingHost.Contracts;
using Configuration;
using Moq;
using SettingsProtection;
using Xunit;
using MainWindowViewModel = global::VpnClient.MainWindowViewModel;
using MessagingHostService2 = global::MessagingHostService.MessagingHostService2;
using StringResources = global::ResourceLoader.StringResources;

namespace Calmedor.Tests.Gui
{
    /// <summary>
    /// The plan, error and messaging jobs where no WPF type runs: the trial-expired page, the quota offer, the recovery
    /// window's commands and the browser messaging service. The upsell dialogs themselves are WPF
    /// windows, so the quota test stops at the pricing pages.
    /// </summary>
    [Collection("GUI")]
    public class PlansErrorsMessagingTests
    {
        // The account flags the server sends are hidden strings; the holder gives them.
        private static readonly string DataSpent = StringResources.GetString(28628);

        private static Mock<IVpnClient> Disconnected(IClientServices services)
        {
            var vpn = new Mock<IVpnClient>();
            vpn.Setup(v => v.GetConnectionState()).Returns(ConnectionState.Disconnected);
            Mock.Get(services).Setup(c => c.ConnectManager).Returns(vpn.Object);
            Mock.Get(services).Setup(c => c.GetNetworkTracker().Current).Returns(new NetworkInfo { Id = 4, HostName = "se1.vpn.test" });
            return vpn;
        }

        private static void VerifyNoConnect(Mock<IVpnClient> vpn)
        {
            vpn.Verify(v => v.ConnectAsync(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<VpnProtocol>(), It.IsAny<bool>(), It.IsAny<int>(), It.IsAny<int?>()), Times.Never);
        }

        [Fact]
        public async Task AnExpiredTrialLeadsToTheUpgradePageAndNothingConnectsPastIt()
        {
            var trialOffer = new UpgradeOptions { UpgradeFromTrial = new Checkout3 { CheckoutUrl = "http://127.0.0.1/checkout" } };
            var settings = new Settings { ServerDetails = GuiContext.Account(trialOffer) };
            GuiContext.Create(settings, out var services);
            var vpn = Disconnected(services);
            var login = Mock.Get(services.LoginManager);
            login.Setup(l => l.LoadPlanAsync()).ReturnsAsync(new Subscription { Type = "trial", Action = "plan-token" });
            login.Setup(l => l.IsAccountAvailableAsync("plan-token")).ReturnsAsync(false);
            var window = new MainWindowViewModel(services);
            window.ShowMainPage(false, false);

            await window.MainFormVM.ConnectInternalAsync(true);

            var upgrade = Assert.IsType<UpgradeViewModel>(window.CurrentViewModel);
            VerifyNoConnect(vpn);

            // "Upgrade now" checks the plan again: still unpaid, so the page stays and nothing connects.
            upgrade.CommandUpgradeNow.Execute(null);
            login.Verify(l => l.IsAccountAvailableAsync("plan-token"));
            Assert.Same(upgrade, window.CurrentViewModel);
            Assert.False(upgrade.IsBusy);
            VerifyNoConnect(vpn);
        }

        /// <summary>
        /// A message link opens the premium-trial page with no offer; "start now" validates the account's
        /// trial offer, which the login manager loads (IClientSession.GetTrialStatusAsync).
        /// </summary>
        [Fact]
        public void TheTrialPageOpenedFromItsLinkValidatesTheAccountsTrialOffer()
        {
            GuiContext.Create(new Settings { ServerDetails = GuiContext.Account(new UpgradeOptions()) }, out var services);
            var login = Mock.Get(services.LoginManager);
            login.Setup(l => l.LoadPlanAsync()).ReturnsAsync(new Subscription { Action = "trial-offer" });
            login.Setup(l => l.ValidateTokenAsync("trial-offer")).ReturnsAsync(true);
            var window = new MainWindowViewModel(services);
            typeof(MainWindowViewModel).GetMethod("OnMessageLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window, new object[] { null, StringResources.GetString(29182) + "PremiumTrial" });

            Assert.IsType<PremiumTrial.TrialPromptViewModel>(window.CurrentViewModel).CommandStartNow.Execute(null);

            login.Verify(l => l.ValidateTokenAsync("trial-offer"));
            Assert.IsType<StatusBarViewModel>(window.CurrentViewModel);
        }

        [Fact]
        public async Task SpentDataOffersTheQuotaDialogAndItsReconnectGoesPastTheQuotaCheck()
        {
            var settings = new Settings { ServerDetails = GuiContext.Account(new UpgradeOptions(), GuiContext.CanConnect, DataSpent) };
            GuiContext.Create(settings, out var services);
            var vpn = Disconnected(services);
            var pricing = new Mock<IViewActions>();
            var navigation = new Mock<INavigationService>();
            navigation.Setup(n => n.Context).Returns(services);
            navigation.Setup(n => n.PricingPages).Returns(pricing.Object);
            var page = new StatusBarViewModel(navigation.Object);

            await page.ConnectInternalAsync(true);
            pricing.Verify(p => p.OnQuaternaryAction(), Times.Once);
            VerifyNoConnect(vpn);

            // The dialog's "connect to VPN" connects with the quota check waived.
            await page.ConnectInternalAsync(true, true, true, true);
            pricing.Verify(p => p.OnQuaternaryAction(), Times.Once);
            vpn.Verify(v => v.ConnectAsync("se1.vpn.test", null, It.IsAny<VpnProtocol>(), false, 0, null));
        }

        [Fact]
        public async Task TheServiceCuttingTheNetworkOpensTheRecoveryWhoseCommandsReachTheService()
        {
            var settings = new Settings { Username = "user", ServerDetails = GuiContext.Account(new UpgradeOptions()) };
            settings.CustomFallback.Add(VpnProtocol.IKEv2);
            var appSettings = GuiContext.Create(settings, out var services);
            var store = new SettingsProtector(settings);
            store.StoreUsername("secret");
            appSettings.Setup(c => c.GetConfigStore()).Returns(store);
            // The service's ".Connection" channel, as ServiceConnector hands it to the connect manager.
            var service = new Mock<IVpnConnection>();
            EventHandler<ValuePairEventArgs<IVpnConnection>> onChannel = null;
            var context = Mock.Get(services);
            context.Setup(c => c.ServiceInterface.AddConnectionHandler(It.IsAny<EventHandler<ValuePairEventArgs<IVpnConnection>>>()))
                .Callback<EventHandler<ValuePairEventArgs<IVpnConnection>>>(h => onChannel = h);
            context.Setup(c => c.ServiceInterface.Connection).Returns(service.Object);
            var manager = new VpnClientCore.VpnConnectionManager(services);
            onChannel(null, new ValuePairEventArgs<IVpnConnection>(null, service.Object));
            var recoveryShown = 0;
            manager.AddDisconnectingHandler((sender, e) => recoveryShown++);
            Assert.True(await manager.ConnectAsync("nl1.vpn.test", null, VpnProtocol.IKEv2));

            // MainWindow2 opens the recovery window on this, once until a choice is made.
            service.Raise(s => s.NetworkDisabled += null, EventArgs.Empty);
            service.Raise(s => s.NetworkDisabled += null, EventArgs.Empty);
            Assert.Equal(1, recoveryShown);
            var recovery = new VpnCommands.VpnCommandViewModel(manager);

            recovery.CommandReenableInternet.Execute(null);
            service.Verify(s => s.EnableNetwork());

            recovery.CommandReconnectVpn.Execute(null);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline && service.Invocations.Count(i => i.Method.Name == nameof(IConnection.Connect)) < 2)
                await Task.Delay(20);
            service.Verify(s => s.Connect(It.Is<ConnectOptions>(o => o.Server == "nl1.vpn.test" && o.Protocol == VpnProtocol.IKEv2 && o.Password == "secret")), Times.Exactly(2));
        }

        /// <summary>
        /// The service answers only while the GUI's process runs from its own folder: a copy of
        /// sleep stands in for it there, under the name the service looks for.
        /// </summary>
        private static Process StartGuiProcessBeside(Type service)
        {
            var standIn = Path.Combine(Path.GetDirectoryName(service.Assembly.Location), StringResources.GetString(13748));
            File.Copy("/bin/sleep", standIn, true);
            return Process.Start(standIn, "60");
        }

        [Fact]
        public void TheMessagingServiceIsHostedWhereTheHostConnectsAndReachesTheGuisServices()
        {
            // HostLauncher (004) opens its channel at exactly this address.
            using (var registry = new App.Rpc.RpcServiceRegistry())
            {
                registry.CreateHosts();
                var hosts = (IList)typeof(Calmedor.Common.Rpc.ServiceInterfacesManager)
                    .GetField("_hosts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(registry);
                var host = (ServiceHost)hosts[0].GetType().GetProperty("Item1").GetValue(hosts[0]);
                var endpoint = Assert.Single(host.Description.Endpoints);
                Assert.Equal(string.Concat(GlobalConfig.Get("MessagingHost"), "/MessagingHostBusId"), endpoint.Address.Uri.ToString());
                Assert.Equal(typeof(IMessagingHostService), endpoint.Contract.ContractType);
                Assert.Equal(typeof(MessagingHostService2), host.Description.ServiceType);
            }

            var settings = new Settings { VpnType = VpnProtocol.WireGuard };
            GuiContext.Create(settings, out var services);
            var vpn = new Mock<IVpnClient>();
            vpn.Setup(v => v.GetConnectionState()).Returns(ConnectionState.Connected);
            Mock.Get(services).Setup(c => c.ConnectManager).Returns(vpn.Object);
            var germany = new NetworkInfo { Id = 3, HostName = "de.vpn.test" };
            germany.Children.Add(new NetworkInfo { Id = 12, HostName = "de2.vpn.test" });
            Mock.Get(services).Setup(c => c.GetNetworkTracker().GetNetworks()).Returns(new[] { germany });
            var resolver = MessagingHostService2.ClientResolver;
            MessagingHostService2.ClientResolver = () => services;
            var gui = StartGuiProcessBeside(typeof(MessagingHostService2));
            try
            {
                var service = new MessagingHostService2();

                Assert.Equal("connected", service.GetConnectionStatus());
                // Only from Disconnected does a connect start.
                Assert.Throws<FaultException>(() => service.Connect(12));

                vpn.Setup(v => v.GetConnectionState()).Returns(ConnectionState.Disconnected);
                service.Connect(12);
                vpn.Verify(v => v.Connect("de2.vpn.test", null, VpnProtocol.WireGuard, false, 0, null));
            }
            finally
            {
                MessagingHostService2.ClientResolver = resolver;
                gui.Kill();
                gui.WaitForExit();
                File.Delete(gui.StartInfo.FileName);
            }
        }
    }
}
