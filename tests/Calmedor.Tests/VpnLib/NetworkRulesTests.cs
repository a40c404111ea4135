using System.Linq;
using System.Net;
using IpNetworkParsing;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    public class NetworkRulesTests
    {
        [Fact]
        public void NetworkListsSplitOnSeparatorsAndTakeCidrOrSingleAddresses()
        {
            var networks = new[] { "10.0.0.0/8, 192.168.1.0/24;\r\n 172.16.0.0/12", "", "203.0.113.9" }.ToIpNetworks().ToList();

            Assert.Equal(new[] { "10.0.0.0/8", "192.168.1.0/24", "172.16.0.0/12", "203.0.113.0/24" }, networks.Select(n => n.ToString()));
        }

        [Fact]
        public void DnsServerListsPreferTheNamedListOnlyWhenTheStoredOneIsEmpty()
        {
            var groups = new IpAddressGroups();
            groups.GetNamedIpv4DnsServers().Add(IPAddress.Parse("192.168.0.1"));
            Assert.True(groups.HasOnlyNamedIpv4DnsServers());
            Assert.Equal(groups.GetNamedIpv4DnsServers(), groups.GetPreferredIpv4DnsServers());

            groups.GetStoredIpv4DnsServers().Add(IPAddress.Parse("9.9.9.9"));
            Assert.False(groups.HasOnlyNamedIpv4DnsServers());
            Assert.Equal(new[] { IPAddress.Parse("9.9.9.9") }, groups.GetPreferredIpv4DnsServers());
            Assert.Empty(groups.GetPreferredIpv6DnsServers());
        }
    }
}
