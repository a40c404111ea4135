using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.NetFilter;
using nfapinet;
using Xunit;
using Rule = Calmedor.VpnLib.NetFilter.NF_RULE;

namespace Calmedor.Tests.VpnLib
{
    /// <summary>The kill switch on the NetFilter driver stand-in, whose rules are one per process.</summary>
    [Collection("NetFilter driver")]
    public class FirewallTests
    {
        private static readonly byte[] FullMask = Enumerable.Repeat((byte)255, 16).ToArray();

        private static bool Allows(Rule rule, string network, string mask)
        {
            return rule.filteringFlag == 0 && rule.remoteIpAddress != null && rule.remoteIpAddress.SequenceEqual(IPAddress.Parse(network).GetAddressBytes())
                && rule.remoteIpAddressMask.SequenceEqual(mask == null ? FullMask : IPAddress.Parse(mask).GetAddressBytes());
        }

        [Fact]
        public void KillSwitchBlocksAllButTheWhitelistAndFreeFirewallLiftsIt()
        {
            var context = new ServiceContext();
            context.Configuration.SetSettings(new ServiceSettings { BindVpn = true, KillSwitchWhitelist = new[] { "10.1.2.0/24", "192.168.7.7" } });

            context.HideFirewall.BlockEverything();

            var rules = NFAPI.Rules.Cast<Rule>().ToList();
            Assert.Equal(FirewallState.Enabled, context.HideFirewall.State);
            // The block-all rule went in first at the head, so every allow rule added later stands before it.
            Rule last = rules.Last();
            Assert.Equal(1u, last.filteringFlag);
            Assert.Null(last.remoteIpAddress);
            Assert.Contains(rules, r => Allows(r, "10.1.2.0", "255.255.255.0"));
            // A single address is read as its classful network.
            Assert.Contains(rules, r => Allows(r, "192.168.7.0", "255.255.255.0"));
            // DHCP out and in (UDP 68 to 67) stays open.
            Assert.Equal(2, rules.Count(r => r.protocol == 17 && r.localPort == 0x4400 && r.remotePort == 0x4300));

            context.FreeFirewall();

            Assert.Empty(NFAPI.Rules);
            Assert.Equal(FirewallState.Disabled, context.HideFirewall.State);
        }

        [Fact]
        public void SafeConnectOpensTheServerAndSafeDnsAndBacksUpTheAdaptersDns()
        {
            var context = new ServiceContext();
            var loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            var server = IPAddress.Parse("198.51.100.20");
            context.HideFirewall.DnsGuard = new SafeDns { IPv4 = new[] { "10.8.0.1" } };

            context.HideFirewall.PrepareSafeConnect(() => new NetworkAdapters.AdapterBinding(loopback.Id, server), null, false);

            var rules = NFAPI.Rules.Cast<Rule>().ToList();
            Assert.Equal(1u, rules.Last().filteringFlag);
            Assert.Contains(rules, r => Allows(r, "198.51.100.20", null));
            Assert.Contains(rules, r => Allows(r, "10.8.0.1", null) && r.remotePort == 0x3500);
            // Every wired and Wi-Fi adapter took the safe servers and keeps its own in the backup.
            var physical = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Select(n => n.Id).OrderBy(id => id);
            Assert.Equal(physical, context.Configuration.Backup.NetworkAdaptersBackup.Select(b => b.Id).OrderBy(id => id));
            Assert.Equal(new[] { "10.8.0.1" }, context.Configuration.Backup.SafeDns.IPv4);

            context.FreeFirewall();

            Assert.Empty(NFAPI.Rules);
            Assert.Empty(context.Configuration.Backup.NetworkAdaptersBackup);
        }

        [Fact]
        public void StealthGuardSetWhileDisconnectedPutsItsRulesInAndClearedTakesThemOut()
        {
            var context = new ServiceContext();
            var app = @"C:\Apps\mail.exe";

            context.Configuration.SetSettings(new ServiceSettings { FirewallParams = new FirewallParams { LimitAppsToVpn = true, LimitToVpnApps = { app } } });

            // The listed app is bound to the loopback.
            Assert.Contains(NFAPI.BindingRules.Cast<NF_BINDING_RULE>(), r => r.processName == app && r.newLocalIpAddress.SequenceEqual(IPAddress.Loopback.GetAddressBytes()));
            Assert.Equal(FirewallState.Enabled, context.HideFirewall.State);

            context.Configuration.SetSettings(new ServiceSettings());

            Assert.Empty(NFAPI.BindingRules);
            Assert.Equal(FirewallState.Disabled, context.HideFirewall.State);
        }

        [Fact]
        public void SplitTunnellingBindsTheExcludedAppsToTheLocalAdapter()
        {
            var context = new ServiceContext();
            var apps = new[] { @"C:\Apps\browser.exe", @"C:\Apps\game.exe" };
            context.Configuration.SetSettings(new ServiceSettings
            {
                FirewallParams = new FirewallParams { Mode = SplitTunnelMode.Exclusive, BlacklistedApps = apps.ToList() }
            });
            var loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            var vpn = new NetworkAdapters.NetworkAdapter(loopback.Id);
            var local = new NetworkAdapters.AdapterBinding(loopback.Id, IPAddress.Parse("198.51.100.1"));

            context.HideFirewall.ApplySplitTunnelRules(vpn, local);

            var binding = NFAPI.BindingRules.Cast<NF_BINDING_RULE>().ToList();
            byte[] localAddress = IPAddress.Loopback.GetAddressBytes();
            // Each excluded app leaves through the local adapter's address; every other process keeps its binding.
            Assert.Equal(apps, binding.Where(r => r.filteringFlag == 2).Select(r => r.processName));
            Assert.All(binding.Where(r => r.filteringFlag == 2), r => Assert.Equal(localAddress, r.newLocalIpAddress));
            Assert.Contains(binding, r => r.filteringFlag == 0 && r.processName == "" && r.newLocalIpAddress == null);
            Assert.Equal(FirewallState.Enabled, context.HideFirewall.State);

            context.FreeFirewall();
            Assert.Empty(NFAPI.BindingRules);
        }
    }
}
