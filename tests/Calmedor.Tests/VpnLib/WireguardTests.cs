using System;
using Calmedor.ComLib;
using Calmedor.VpnLib.Vpn.Wireguard;
using Newtonsoft.Json;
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
