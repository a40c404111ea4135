using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Helpers;
using Calmedor.VpnLib.Vpn.Wireguard;
using Newtonsoft.Json;
using SplitTunneling;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    public class WireguardTests
    {
        [Fact]
        public void ConnectResponseReadsTheServersJsonNames()
        {
            var response = JsonConvert.DeserializeObject<VpnServerApi.ConnectResponse>(
                "{\"publicKey\":\"pk\",\"endpoint\":{\"IP\":\"::1\",\"Port\":51820,\"Zone\":\"z\"},\"presharedKey\":\"psk\"," +
                "\"persistentKeepalive\":25000000000,\"allowedIps\":[\"0.0.0.0/0\"],\"DNS\":[\"10.0.0.1\"],\"gateway\":[\"10.0.0.254\"]," +
                "\"staleAccessToken\":true,\"sessionToken\":\"s1\"}");

            Assert.Equal("pk", response.PublicKey);
            Assert.Equal("::1", response.Endpoint.IP);
            Assert.Equal(51820, response.Endpoint.Port);
            Assert.Equal(25000000000UL, response.PersistentKeepalive);
            Assert.Equal(new[] { "0.0.0.0/0" }, response.AllowedIPs);
            Assert.Equal(new[] { "10.0.0.1" }, response.DNS);
            Assert.True(response.StaleAccessToken);
            Assert.Equal("s1", response.SessionToken);
        }

        // Sends the API's requests for this machine to a plain HTTP listener, where the test reads them.
        private sealed class ToListener : IWebRequestCreate
        {
            public int Port;

            public WebRequest Create(Uri uri) => WebRequest.CreateHttp("http://127.0.0.1:" + Port + uri.AbsolutePath);
        }

        [Fact]
        public void AConnectGivesTheTunnelTheChosenDnsAndTheApiTheAccessToken()
        {
            var connection = new ServiceContext().CreateConnection();
            var dns = new[] { IPAddress.Parse("10.0.0.53") };
            var dnsV6 = new[] { IPAddress.Parse("fd00::53") };

            // The connect stops at the native curve25519.dll; the configuration its dial hands on is read from the dial.
            Assert.Throws<DllNotFoundException>(() => connection.Connect(new ConnectOptions
            {
                Protocol = VpnProtocol.WireGuard, Server = "127.0.0.1", Username = "user", Password = "secret", AccessToken = "token-1", DnsAddresses = dns, DnsAddressesV6 = dnsV6
            }, null));
            var dial = (Delegate)typeof(Calmedor.VpnLib.Vpn.Connection).GetField("connectAction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
            var config = dial.Target.GetType().GetFields().Select(f => f.GetValue(dial.Target)).OfType<SplitTunnelConfig>().Single();
            Assert.Equal(dns, config.DnsAddresses);
            Assert.Equal(dnsV6, config.DnsAddressesV6);

            var redirect = new ToListener { Port = NetworkHelper.GetFreePort() };
            WebRequest.RegisterPrefix("https://127.0.0.1:432/", redirect);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + redirect.Port + "/");
            listener.Start();
            var body = Task.Run(() =>
            {
                var call = listener.GetContext();
                string text = new StreamReader(call.Request.InputStream).ReadToEnd();
                call.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
                return text;
            });

            connection.VpnApi.DoConnect("public-key");

            Assert.Equal("token-1", JsonConvert.DeserializeObject<Dictionary<string, string>>(body.Result)["accessToken"]);
            listener.Stop();
        }

        [Fact]
        public void WhenOnlyPort443AnswersTheApiAsksForTheShortServerName()
        {
            var api = new VpnServerApi { Hostname = "edge.example.net", Server = "127.0.0.3", AccessToken = "t" };
            typeof(VpnServerApi).GetField("sniHost", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(api, "edge.example.net");
            WebRequest.RegisterPrefix("https://127.0.0.3:432/", new ToListener { Port = 1 });
            var redirect = new ToListener { Port = NetworkHelper.GetFreePort() };
            WebRequest.RegisterPrefix("https://127.0.0.3:443/", redirect);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + redirect.Port + "/");
            listener.Start();
            var path = Task.Run(() =>
            {
                var call = listener.GetContext();
                call.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
                return call.Request.Url.AbsolutePath;
            });

            api.DoConnect("public-key");

            Assert.Equal(443, api.Port);
            Assert.StartsWith("/edge/api/v2/", path.Result);
            listener.Stop();
        }

        [Fact]
        public void ApiFailuresBecomeDisconnectReasons()
        {
            var api = new VpnServerApi();

            api.HandleAPI<string>(() => throw new VpnServerApi.UnauthorizedException(), "connect", out var unauthorized);
            Assert.Equal(DisconnectReason.AuthFailed, unauthorized.DisconnectReason);
            Assert.Equal(string.Empty, unauthorized.AccessToken);

            api.HandleAPI<string>(() => throw new VpnServerApi.UpgradeException(), "connect", out var upgrade);
            Assert.Equal(DisconnectReason.CLIENT_VERSION_TOO_OLD, upgrade.DisconnectReason);

            api.HandleAPI<string>(() => throw new TimeoutException("slow"), "connect", out var unknown);
            Assert.Equal(DisconnectReason.Unknown, unknown.DisconnectReason);
            Assert.Equal("connect: slow", unknown.Message);

            Assert.Equal("ok", api.HandleAPI(() => "ok", "connect", out var none));
            Assert.Null(none);
            api.HandleAPI(() => "ok", "disconnect", out var closed, DisconnectReason.ClosedExternally);
            Assert.Equal(ConnectionState.Disconnected, closed.State);
            Assert.Equal(DisconnectReason.ClosedExternally, closed.DisconnectReason);
        }
    }
}
