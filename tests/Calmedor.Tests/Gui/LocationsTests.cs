using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using App.MainForm;
using App.Navigation.Context;
using App.Pricing;
using App.Servers;
using App.Servers.Sorting;
using App.Shell;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.GUI.Core;
using Calmedor.ViewModels.Settings.MultihopVpn;
using Moq;
using MultihopItems;
using NetworkTree;
using Xunit;
using SettingsManager = global::Core.Configuration.SettingsManager;
using LocationsMode = Calmedor.ViewModels.Locations.Mode;
using MultihopViewModel = global::MultihopLocations.MultihopViewModel;

namespace Calmedor.Tests.Gui
{
    [Collection("GUI")]
    public class LocationsTests
    {
        /// <summary>
        /// The missing-flag image is a pack URI, a scheme WPF registers when it loads; Mono has no
        /// WPF, so the tests register it as WPF does. The servers come without flags: a flag's URI
        /// is made of hidden strings.
        /// </summary>
        internal static void RegisterPackScheme()
        {
            if (!UriParser.IsKnownScheme("pack"))
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        }

        private static NetworkInfo Server(int id, string name, long? ping = null, params string[] tags)
        {
            var server = new NetworkInfo { Id = id, DisplayName = name, HostName = name.ToLowerInvariant() + ".vpn.test", Ping = ping };
            foreach (var tag in tags)
                server.Tags.Add(tag);
            return server;
        }

        /// <summary>The locations page over the servers the network tracker holds, its first one selected.</summary>
        private static MultihopViewModel Page(Settings settings, LocationsMode mode, out Mock<IViewActions> pricing, out IClientServices services, params NetworkInfo[] servers)
        {
            RegisterPackScheme();
            settings.ServerDetails = new ServerDetails { Flags = new List<string>() };
            GuiContext.Create(settings, out services);
            var tracker = new Mock<Networks.INetworkTracker>();
            tracker.Setup(t => t.GetNetworks()).Returns(servers);
            tracker.Setup(t => t.Current).Returns(servers[0]);
            Mock.Get(services).Setup(c => c.GetNetworkTracker()).Returns(tracker.Object);
            pricing = new Mock<IViewActions>();
            var navigation = new Mock<INavigationService>();
            navigation.Setup(n => n.Context).Returns(services);
            navigation.Setup(n => n.PricingPages).Returns(pricing.Object);
            return new MultihopViewModel(navigation.Object, mode);
        }

        private static List<string> Shown(MultihopViewModel page)
        {
            return page.Servers.OfType<NetworkNode>().Where(n => n.IsVisible).Select(n => n.NetworkInfoDisplayName).ToList();
        }

        [Fact]
        public void SearchShowsTheMatchingServersWithTheirGroup()
        {
            var netherlands = Server(1, "Netherlands");
            netherlands.Children.Add(Server(11, "Amsterdam"));
            var germany = Server(2, "Germany");
            germany.Keywords.Add("Frankfurt");
            var page = Page(new Settings(), LocationsMode.All, out _, out _, netherlands, germany, Server(3, "Japan"));

            page.ServersFilter = "amster";
            Assert.Equal(new[] { "Netherlands", "Amsterdam" }, Shown(page));

            page.ServersFilter = "frankfurt";
            Assert.Equal(new[] { "Germany" }, Shown(page));
            Assert.False(page.ShowEmptySearchResult);

            page.ServersFilter = "nowhere";
            Assert.Empty(Shown(page));
            Assert.True(page.ShowEmptySearchResult);
        }

        [Fact]
        public void TheListSortsByCountryNameOrByPing()
        {
            var page = Page(new Settings(), LocationsMode.All, out _, out _,
                Server(1, "Chile"), Server(2, "Austria", 200), Server(3, "Belgium", 50));
            Assert.Equal(new[] { "Austria", "Belgium", "Chile" }, Shown(page));
            Assert.True(page.CanSort);

            // The sort panel's apply command also collapses the WPF panel it is given, which Mono
            // cannot load; the pending choice is taken as that command takes it.
            page.SortModeTemp = SortMode.ByPing;
            typeof(ServerSelection.LocationsViewModelBase).GetProperty(nameof(page.SortMode)).SetValue(page, page.SortModeTemp);

            // A server that did not answer the ping goes last.
            Assert.Equal(new[] { "Belgium", "Austria", "Chile" }, Shown(page));
        }

        [Fact]
        public void AFavouriteAndTheDefaultServerAreKeptInTheSettings()
        {
            var settings = new Settings { RememberLocation = true };
            var page = Page(settings, LocationsMode.All, out _, out var services, Server(1, "Austria"), Server(2, "Belgium"));
            var belgium = page.Servers.OfType<NetworkNode>().Single(n => n.NetworkInfo.Id == 2);

            page.CommandChangeFavorite.Execute(belgium);
            Assert.Contains(2, settings.Favorites);
            Mock.Get(services.AppSettings).Verify(c => c.Save());
            page.CommandChangeModeToFavorites.Execute(null);
            Assert.Equal(new[] { "Belgium" }, page.Servers.OfType<NetworkNode>().Select(n => n.NetworkInfoDisplayName));

            page.CommandChangeFavorite.Execute(page.Servers.OfType<NetworkNode>().Single());
            Assert.DoesNotContain(2, settings.Favorites);
            Assert.True(page.ShowEmptyFavorites);

            page.CommandChangeModeToAll.Execute(null);
            page.CommandChangeDefaultServer.Execute(page.Servers.OfType<NetworkNode>().Single(n => n.NetworkInfo.Id == 2));
            Mock.Get(services.GetNetworkTracker()).VerifySet(t => t.Current = It.Is<NetworkInfo>(n => n.Id == 2));
            Assert.Equal(2, settings.SelectedServerId);
            Assert.Equal("Belgium", settings.SelectedServerDisplayName);
        }

        /// <summary>A route marked favourite is kept with the route favourites, where the list reads it after a reload.</summary>
        [Fact]
        public void AFavouriteMultihopRouteIsStillAFavouriteAfterTheSettingsReload()
        {
            RegisterPackScheme();
            GuiContext.RunUiInline();
            GuiContext.RunOnWindows8OrGreater(true);
            var path = Path.Combine(TempDir.Create(), "settings.json");
            var manager = new SettingsManager(path, "3.8.1.0");
            var settings = manager.Settings;
            settings.ServerDetails = new ServerDetails { Flags = new List<string> { ResourceLoader.StringResources.GetString(28764) } };
            settings.Multihops.Add(ByteConversion.ByteConverter.CombineToInt32(1, 2));
            var appSettings = GuiContext.Create(settings, out var services);
            appSettings.Setup(c => c.Save()).Callback(manager.Save);
            var tracker = new App.Servers.ServerListViewModel(services, () => "Fastest");
            Mock.Get(services).Setup(c => c.GetNetworkTracker()).Returns(tracker);
            var data = new ServerSnapshot(null, null, null, new List<NetworkInfo> { Server(1, "Austria"), Server(2, "Belgium") }, null, null);
            Mock.Get(services.AccountDataLoader).Raise(a => a.ConnectionInfoChanged += null, this, data);
            var page = new MultihopViewModel(Mock.Of<INavigationService>(n => n.Context == services), LocationsMode.Multihop);

            page.CommandChangeFavorite.Execute(Assert.Single(page.Servers.OfType<MultihopListItem>()));
            appSettings.Setup(c => c.Settings).Returns(new SettingsManager(path, "3.8.1.0").Settings);
            Mock.Get(services.AccountDataLoader).Raise(a => a.ConnectionInfoChanged += null, this, data);

            Assert.True(tracker.GetNetworks().Single(n => n.IsMultihop).IsFavorite);
        }

        /// <summary>A resource asked for without a path gets the missing image, as a flag without a name does.</summary>
        [Fact]
        public void AResourceWithoutAPathFallsBackToTheMissingImage()
        {
            RegisterPackScheme();
            Assert.Equal(ResourceLoaders.ResourceLoader.GetUri(null), ResourceLoading.ResourceLoader.GetResourceUri(null));
        }

        [Fact]
        public void ALockedStreamingServerOffersTheUpgradeAndNeverConnects()
        {
            var page = Page(new Settings(), LocationsMode.Streaming, out var pricing, out var services,
                Server(1, "Austria"), Server(2, "US Netflix", null, "streaming"), Server(3, "UK iPlayer", null, "streaming", "pro-slot"));
            Assert.Equal(new[] { "US Netflix", "UK iPlayer" }, page.Servers.OfType<NetworkNode>().Select(n => n.NetworkInfoDisplayName));
            Assert.True(page.StreamingIsNotEmpty);

            // The item's upgrade button; opening the item (CommandOpenCurrent) takes the same turn
            // before its connect dialog, a WPF window, which Mono cannot load.
            var locked = page.Servers.OfType<NetworkNode>().Single(n => n.IsUpgradeNetworkInfo);
            page.CommandUpgradeAccount.Execute(locked);

            pricing.Verify(p => p.OnTertiaryAction());
            Mock.Get(services.ConnectManager).Verify(v => v.ConnectAsync(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<VpnProtocol>(), It.IsAny<bool>(), It.IsAny<int>(), It.IsAny<int?>()), Times.Never);
        }

        [Fact]
        public async System.Threading.Tasks.Task ACustomAddressThatFailsTheRuleIsRefusedAndOneItTakesIsWhereAConnectGoes()
        {
            Assert.False(App.Validation.ServerAddressCheck.IsValid(null));
            Assert.False(App.Validation.ServerAddressCheck.IsValid(""));

            // The quick-connect dialog writes the address into the custom entry, which it connects.
            var settings = new Settings { ServerDetails = new ServerDetails { Flags = new List<string> { ResourceLoader.StringResources.GetString(28580) }, UpgradeAction = new App.Upgrades.UpgradeOptions() } };
            GuiContext.Create(settings, out var services);
            var custom = new NetworkInfo { Id = -2, ServerAddress = "my.vpn.test" };
            Mock.Get(services.GetNetworkTracker()).Setup(t => t.ContainsNetwork(custom)).Returns(true);
            var page = new StatusBarViewModel(Mock.Of<INavigationService>(n => n.Context == services));
            await page.TryConnectToServerAsync(custom, true);
            Mock.Get(services.ConnectManager).Verify(v => v.ConnectAsync("my.vpn.test", null, It.IsAny<VpnProtocol>(), false, 0, null));
        }

        [Fact]
        public async System.Threading.Tasks.Task ASavedMultihopRouteIsListedConnectedAndRemovedInTheLab()
        {
            RegisterPackScheme();
            GuiContext.RunUiInline();
            // The account may use multihop (a flag the server sends, a hidden string).
            var settings = new Settings { ServerDetails = new ServerDetails { Flags = new List<string> { ResourceLoader.StringResources.GetString(28764) } } };
            var route = ByteConversion.ByteConverter.CombineToInt32(1, 2);
            settings.Multihops.Add(route);
            GuiContext.Create(settings, out var services);
            var tracker = new App.Servers.ServerListViewModel(services, () => "Fastest");
            Mock.Get(services).Setup(c => c.GetNetworkTracker()).Returns(tracker);
            Mock.Get(services.AccountDataLoader).Raise(a => a.ConnectionInfoChanged += null, this,
                new ServerSnapshot(null, null, null, new List<NetworkInfo> { Server(1, "Austria"), Server(2, "Belgium") }, null, null));

            var navigation = Mock.Of<INavigationService>(n => n.Context == services);
            var page = new MultihopViewModel(navigation, LocationsMode.Multihop);
            Assert.True(page.ShowMultihopTab);
            var listed = Assert.Single(page.Servers.OfType<MultihopListItem>());
            Assert.Equal(route, listed.Id);
            Assert.Equal("Austria", listed.Entry.NetworkInfoDisplayName);

            // The route's dialog connects it: through its entry to its exit.
            settings.ServerDetails.Flags.Add(ResourceLoader.StringResources.GetString(28580));
            settings.ServerDetails.UpgradeAction = new App.Upgrades.UpgradeOptions();
            await new StatusBarViewModel(navigation).TryConnectToServerAsync(listed.NetworkInfo, listed.IsDefault);
            Mock.Get(services.ConnectManager).Verify(v => v.ConnectAsync("austria.vpn.test", "belgium.vpn.test", It.IsAny<VpnProtocol>(), false, 0, null));

            // The Lab tab edits a copy of the settings, which the settings page applies on leaving.
            var labSettings = settings.GetAppSettings();
            var lab = new MultihopVpnVM(services, labSettings, null);
            lab.SelectedConnection = Assert.Single(lab.Connections);
            Assert.True(lab.CommandRemove.CanExecute(null));
            lab.CommandRemove.Execute(null);

            Assert.Empty(lab.Connections);
            Assert.Empty(labSettings.Multihops);
            Assert.Empty(settings.Multihops);
            settings.CopyFrom(labSettings);
            Assert.DoesNotContain(tracker.GetNetworks(), n => n.IsMultihop);
        }
    }
}
