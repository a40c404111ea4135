using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Firewall.Rules;
using IpNetworkParsing;
using IpRanges;
using IpRouting;
using nfapinet;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    public class NetworkRulesTests
    {
        [Fact]
        public void IpRangeBecomesTheSmallestCidrList()
        {
            Assert.Equal(new[] { "192.168.1.5/32", "192.168.1.6/31", "192.168.1.8/29", "192.168.1.16/30", "192.168.1.20/32" },
                IpRangeHelper.EnumerateIpRange("192.168.1.5", "192.168.1.20"));
            Assert.Equal(new[] { "10.0.0.7/32" }, IpRangeHelper.EnumerateIpRange("10.0.0.7", "10.0.0.7"));
            Assert.Equal(new[] { "0.0.0.0/0" }, IpRangeHelper.EnumerateIpRange("0.0.0.0", "255.255.255.255"));
            Assert.Empty(IpRangeHelper.EnumerateIpRange("10.0.0.9", "10.0.0.1"));
            Assert.Empty(IpRangeHelper.EnumerateIpRange("10.0.0.1", "not an address"));
        }

        [Fact]
        public void NetworkListsSplitOnSeparatorsAndTakeCidrOrSingleAddresses()
        {
            var networks = new[] { "10.0.0.0/8, 192.168.1.0/24;\r\n 172.16.0.0/12", "", "203.0.113.9" }.ToIpNetworks().ToList();

            Assert.Equal(new[] { "10.0.0.0/8", "192.168.1.0/24", "172.16.0.0/12", "203.0.113.0/24" }, networks.Select(n => n.ToString()));
        }

        [Fact]
        public void RuleBuildersKeepPortsInNetworkOrderAndPackBothFamilies()
        {
            var forward = RuleBuilders.PortRuleBuilder.CreateRule(NF_DIRECTION.NF_D_IN, 500, 4500, 80, 443, IPAddress.Parse("198.51.100.7"));
            Assert.Equal(new ushort[] { 0xF401, 0x9411, 0x5000, 0xBB01 }, new[] { forward.localPort, forward.remotePort, forward.toLocalPort, forward.toRemotePort });
            Assert.Equal(new byte[] { 198, 51, 100, 7 }, forward.remoteIpAddress);

            var dns = RuleBuilders.CoreRuleBuilder.BuildDnsRule(IPAddress.Parse("2001:db8::53"));
            Assert.Equal((ushort)23, dns.ip_family);
            Assert.Equal(16, dns.remoteIpAddress.Length);
            Assert.Equal((ushort)0x3500, dns.remotePort);

            var redirects = RuleBuilders.RedirectRuleBuilder.BuildRedirectRules(42, IPAddress.Loopback, 8080);
            byte[] ipv4 = redirects[5].redirectTo;
            Assert.Equal(28, ipv4.Length);
            Assert.Equal(new byte[] { 2, 0, 0x1F, 0x90, 203, 0, 113, 10 }, ipv4.Take(8));
            Assert.Equal("203.0.113.10:8080", RuleBuilders.RedirectRuleBuilder.FormatEndpoint(ipv4, 2));
            Assert.Equal("[2001:db8::10]:8080", RuleBuilders.RedirectRuleBuilder.FormatEndpoint(redirects[4].redirectTo, 23));
        }

        [Fact]
        public void RouteRowsDescribeTheAddressesTheirBlobsHold()
        {
            Assert.Equal(28, Marshal.SizeOf<RouteTable.SockaddrInet6>());
            Assert.Equal(16, Marshal.SizeOf<RouteTable.SockaddrInet4>());
            var route = new RouteTable.RouteRow { InterfaceIndex = 7 };
            route.Prefix.PrefixLength = 8;
            route.Prefix.Address.Bytes = new byte[28];
            route.Prefix.Address.Bytes[0] = 2;
            route.Prefix.Address.Bytes[4] = 10;
            route.NextHop.Bytes = new byte[] { 2, 0, 0, 0, 192, 168, 0, 1 }.Concat(new byte[20]).ToArray();

            string text = RouteTable.DescribeRoute(route);

            Assert.Contains("Interface: 7\n", text);
            Assert.Contains("Destination: 10.0.0.0/8\n", text);
            Assert.Contains("Nexthop: 192.168.0.1\n", text);
            // A row with no address blob prints its numbers only.
            Assert.DoesNotContain("Destination", RouteTable.DescribeRoute(default(RouteTable.RouteRow)));
        }

        [Fact]
        public void AddressGroupsPreferTheFallbackListOnlyWhenThePrimaryIsEmpty()
        {
            var groups = new IpAddressGroups();
            groups.GetIpv4Gateways().Add(IPAddress.Parse("192.168.0.1"));
            Assert.True(groups.HasIpv4Connectivity());
            Assert.Equal(groups.GetIpv4Gateways(), groups.GetPreferredAddresses());

            groups.GetAllAddresses().Add(IPAddress.Parse("9.9.9.9"));
            Assert.False(groups.HasIpv4Connectivity());
            Assert.Equal(new[] { IPAddress.Parse("9.9.9.9") }, groups.GetPreferredAddresses());
            Assert.Empty(groups.GetPreferredIpv6Addresses());
        }
    }
}
