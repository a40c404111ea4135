using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.NetFilter;
using Calmedor.VpnLib.Vpn;
using nfapinet;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    // The GUI assembly the tests also load has a namespace named Connection.
    using Connection = Calmedor.VpnLib.Vpn.Connection;

    [Collection("NetFilter driver")]
    public class ConnectionTests
    {
        // A phonebook whose IKEv2 entry is named after a network interface of this machine, as Windows
        // names a dialled link after its entry.
        private static string WritePhoneBook()
        {
            string name = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Name;
            string path = Path.Combine(TempDir.Create(), "book.pbk");
            File.WriteAllLines(path, new[] { "[" + name + "]", "VpnStrategy=7", "Device=WAN Miniport (IKEv2)", "Type=2" });
            return path;
        }

        private static ConnectionStateChanged WaitFor(BlockingCollection<ConnectionStateChanged> changes, ConnectionState state)
        {
            ConnectionStateChanged change;
            while (changes.TryTake(out change, TimeSpan.FromSeconds(20)))
            {
                if (change.State == state)
                    return change;
            }
            throw new TimeoutException("No " + state + " state");
        }

        private static BlockingCollection<ConnectionStateChanged> Watch(Connection connection)
        {
            var changes = new BlockingCollection<ConnectionStateChanged>();
            connection.StateChanged += (s, e) => changes.Add(e);
            return changes;
        }

        [Fact]
        public void RasConnectReachesConnectedAndDisconnectHangsUp()
        {
            string book = WritePhoneBook();
            var context = new ServiceContext();
            context.Configuration.TrafficMonitorParams = new TrafficMonitorParams { Interval = 50 };
            var connection = context.CreateConnection();
            var changes = Watch(connection);
            var traffic = new BlockingCollection<TrafficInfo>();
            connection.TrafficUpdated += (s, e) => traffic.Add(e);

            connection.Connect(new ConnectOptions { Protocol = VpnProtocol.IKEv2, Server = "127.0.0.1", Username = "user", Password = "secret" }, book);

            WaitFor(changes, ConnectionState.Connected);
            Assert.Equal(ConnectionState.Connected, connection.State);
            Assert.True(traffic.TryTake(out _, TimeSpan.FromSeconds(10)));
            Assert.Contains("PhoneNumber=127.0.0.1", File.ReadAllLines(book));
            Assert.Single(DotRas.RasConnection.GetActiveConnections(), c => c.PhoneBookPath == book);

            connection.Disconnect(false);

            WaitFor(changes, ConnectionState.Disconnected);
            Assert.DoesNotContain(DotRas.RasConnection.GetActiveConnections(), c => c.PhoneBookPath == book);
        }

        // The outside adapter; its ARP flush is an IP Helper call, which Linux lacks.
        private sealed class OutsideAdapter : NetworkAdapters.NetworkAdapter, IPublicNetworkAdapter
        {
            public OutsideAdapter(string id) : base(id) { }

            public new void FlushArpCache() { }
        }

        [Fact]
        public void SplitTunnelRulesStandWhileConnectedAndGoAtEachDisconnect()
        {
            string book = WritePhoneBook();
            var context = new ServiceContext();
            var app = @"C:\Apps\browser.exe";
            context.Configuration.SetSettings(new ServiceSettings { FirewallParams = new FirewallParams { Mode = SplitTunnelMode.Exclusive, BlacklistedApps = { app } } });
            context.Configuration.PublicExternAdapter = new OutsideAdapter(NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Id);
            var connection = context.CreateConnection();
            var changes = Watch(connection);

            for (int dial = 0; dial < 2; dial++)
            {
                connection.Connect(new ConnectOptions { Protocol = VpnProtocol.IKEv2, Server = "127.0.0.1", Username = "user", Password = "secret" }, book);
                WaitFor(changes, ConnectionState.Connected);
                // The rules go in on a task of their own once connected; the mode tells when they are all in.
                Assert.True(SpinWait.SpinUntil(() => context.HideFirewall.CurrentMode == VpnState.ProtectionLevel.Connected, 10000));
                Assert.Contains(NFAPI.BindingRules.Cast<NF_BINDING_RULE>(), r => r.processName == app);

                connection.Disconnect(false);
                WaitFor(changes, ConnectionState.Disconnected);
                Assert.Empty(NFAPI.BindingRules);
            }
        }

        [Fact]
        public void RejectedCredentialsEndTheDialAsAuthenticationFailure()
        {
            var connection = new ServiceContext().CreateConnection();
            var changes = Watch(connection);

            connection.Connect(new ConnectOptions { Protocol = VpnProtocol.IKEv2, Server = "127.0.0.1", Username = "", Password = "" }, WritePhoneBook());

            Assert.Equal(DisconnectReason.AuthFailed, WaitFor(changes, ConnectionState.Disconnected).DisconnectReason);
        }

        [Fact]
        public void DroppedConnectionIsDialledAgainWhenTheSettingsAskForIt()
        {
            string book = WritePhoneBook();
            var context = new ServiceContext();
            context.Configuration.SetSettings(new ServiceSettings { ReconnectIfConnectionDrops = true });
            var connection = context.CreateConnection();
            var changes = Watch(connection);
            connection.Connect(new ConnectOptions { Protocol = VpnProtocol.IKEv2, Server = "127.0.0.1", Username = "user", Password = "secret" }, book);
            WaitFor(changes, ConnectionState.Connected);
            var dropped = DotRas.RasConnection.GetActiveConnections().Single(c => c.PhoneBookPath == book);

            dropped.HangUp();

            WaitFor(changes, ConnectionState.Connecting);
            WaitFor(changes, ConnectionState.Connected);
            var redialled = DotRas.RasConnection.GetActiveConnections().Single(c => c.PhoneBookPath == book);
            Assert.NotSame(dropped, redialled);
            connection.Dispose();
            redialled.HangUp();
        }

        [Fact]
        public void ExistingRasConnectionIsTakenOverAsConnected()
        {
            string book = WritePhoneBook();
            var first = new ServiceContext().CreateConnection();
            var firstChanges = Watch(first);
            first.Connect(new ConnectOptions { Protocol = VpnProtocol.IKEv2, Server = "127.0.0.1", Username = "user", Password = "secret" }, book);
            WaitFor(firstChanges, ConnectionState.Connected);

            var second = new ServiceContext().CreateConnection();
            var secondChanges = Watch(second);

            Assert.True(second.CheckForExistingRASConnection(book));
            WaitFor(secondChanges, ConnectionState.Connected);
            first.Disconnect(true);
        }
    }
}
