using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.VpnLib;
using Configuration;
using ConfigurationService;
using LoggingService;
using ServiceContextCache;
using Services;
using SettingsStorage;
using VpnServiceHost;
using Xunit;

namespace Calmedor.Tests.Service
{
    // Shares LoggerWorkers, ServiceContextRegistry and the service's settings file with the other tests of the collection.
    [Collection("LoggerWorkers")]
    public class ServiceTests : IDisposable
    {
        public ServiceTests()
        {
            ServiceContextRegistry.ContextFactory = () => new ServiceContext();
        }

        public void Dispose() => OperationContext.Current = null;

        [Fact]
        public void UserSettingsSurviveASaveAndLoad()
        {
            var user = "user-" + Guid.NewGuid();
            var settings = AppSettings.Load();
            settings.Users.Add(new UserAccessSettings { User = user, AppDataFolder = "C:\\data" });
            AppSettings.Save(settings);
            new App.Settings.Storage.SettingsStore(user).Save("{\"BindVpn\":true}");

            var loaded = AppSettings.Load().Users.Single(u => u.User == user);

            Assert.Equal("C:\\data", loaded.AppDataFolder);
            Assert.Equal("{\"BindVpn\":true}", new App.Settings.Storage.SettingsStore(user).Load());
        }

        [Fact]
        public void EachCallerGetsOneContextOfItsOwn()
        {
            var alice = "alice-" + Guid.NewGuid();
            var first = ServiceContextRegistry.GetOrCreateContext(alice, out var created);
            Assert.True(created);

            Assert.Same(first, ServiceContextRegistry.GetOrCreateContext(alice, out created));
            Assert.False(created);
            Assert.NotSame(first, ServiceContextRegistry.GetOrCreateContext("bob-" + Guid.NewGuid(), out _));
        }

        [Fact]
        public void ServiceSettingsReachTheCallersEngineConfiguration()
        {
            FakeChannel.Enter();
            var service = new VpnConfigurationService();

            service.SetServiceSettings(new ServiceSettings { BindVpn = true, VpnAdapterMtu = 1300 });

            var context = ServiceContextRegistry.GetOrCreateContext(null, out _);
            Assert.True(context.Configuration.BindVpn);
            Assert.Equal(1300, context.Configuration.VpnAdapaterMtu);
        }

        [Fact]
        public void AContextAServiceMadeForTheCallerAppliesTheStoredSettingsOnceItsFolderIsKnown()
        {
            FakeChannel.Enter();
            new VpnConfigurationService();
            var context = ServiceContextRegistry.GetOrCreateContext(null, out _);
            var settings = AppSettings.Load();
            settings.Users.RemoveAll(u => u.User == "");
            settings.Users.Add(new UserAccessSettings { User = "", Data = "{\"VpnAdapterMtu\":1234}" });
            AppSettings.Save(settings);

            // Mono's WCF gives SetAppDataFolder no caller name (ServiceSecurityContext.WindowsIdentity is not
            // implemented), so the test runs what it runs for the caller, under the name such a caller has here ("").
            typeof(VpnConfigurationService).GetMethod("InitializeUserContext", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "", TempDir.Create() });

            Assert.True(SpinWait.SpinUntil(() => context.Configuration.VpnAdapaterMtu == 1234, 10000));
        }

        [Fact]
        public void LoggedMessagesAreRelayedToTheClient()
        {
            var dir = TempDir.Create();
            LoggerWorkers.DefaultKey = nameof(LoggedMessagesAreRelayedToTheClient);
            LoggerWorkers.GetOrAdd(() => { var w = new LoggerWorker(dir, "log", LogLevel.Debug); w.Start(); return w; });
            var client = FakeChannel.Enter();
            var relay = new LogRelay();

            relay.LogMessage(new LogEntry { Message = "from the GUI", Level = LogLevel.Info, LoggerName = "Gui", Source = "Client" });

            Assert.True(client.Logged.TryTake(out var entry, 5000));
            Assert.Equal("from the GUI", entry.Message);
            relay.Dispose();
        }

        [Fact]
        public void ConnectDrivesTheEngineAndTheClientHearsTheStates()
        {
            var client = FakeChannel.Enter();
            var service = new VpnConnectionService();
            service.PrepareRasBook();
            // The RAS device names are hidden strings, so the test writes the entry the book would hold.
            var book = (string)typeof(VpnConnectionService).GetField("rasBookPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            var entry = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Name;
            File.WriteAllLines(book, new[] { "[" + entry + "]", "VpnStrategy=7", "Device=WAN Miniport (IKEv2)", "Type=2" });

            service.Connect(new ConnectOptions { Protocol = VpnProtocol.IKEv2, Server = "127.0.0.1", Username = "user", Password = "secret" });

            Assert.Equal(ConnectionState.Connecting, Next(client).State);
            while (Next(client).State != ConnectionState.Connected) { }
            Assert.Equal(ConnectionState.Connected, service.GetCurrentConnectionState());
            service.Disconnect(false);
            while (Next(client).State != ConnectionState.Disconnected) { }
            service.Dispose();
        }

        private static ConnectionStateChanged Next(FakeChannel client)
        {
            Assert.True(client.States.TryTake(out var change, 20000));
            return change;
        }

        [Fact]
        public void TheFourHostsOpenWhereTheClientLooksForThem()
        {
            var pipe = GlobalConfig.Get("IpcIdentifier");
            using (var registry = new ServiceRegistry(pipe))
            {
                registry.CreateHosts();
                registry.StartHosts();

                var hosts = (System.Collections.Generic.List<Tuple<ServiceHost, ServiceDesc>>)typeof(ServiceInterfacesManager)
                    .GetField("_hosts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(registry);
                Assert.All(hosts, host => Assert.Equal(CommunicationState.Opened, host.Item1.State));
                Assert.Equal(new[] { ".Log", ".Configuration", ".Network", ".Connection" }.Select(suffix => pipe + suffix),
                    hosts.Select(host => host.Item1.Description.Endpoints.Single().Address.Uri.ToString()));
            }
        }
    }
}
