/*
 * Adds packet-filter rules that let chosen traffic through: DNS to a given address, excluded
 * split-tunnel ranges, kill-switch whitelist entries, DHCP and loopback. Each rule goes to the
 * shared firewallClient through AddFirewallRule, AddAddressFilterRule or SetPortFilter.
 * Split-tunnel exclusion also adds routes through the external adapter and records each new route
 * in the backup's RoutesToDelete list. Before that route work, EnsureInstance creates
 * activeSession under ruleLock if it is missing. The ipRangesExcluded flag makes the exclusion
 * pass run only until one pass succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using IpNetworkParsing;
using NativeInterop;
using NetworkAdapters;
using NetworkRoutes;
using SystemBackup;

namespace Calmedor.VpnLib
{
    public partial class HideFirewall
    {
        /// <summary>
        /// Allows traffic to remote port 53 at the given address, with any protocol and direction,
        /// because those fields are left at their defaults.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddRule_AllowDns(IPAddress address, byte[] mask = null)
        {
            if (mask == null)
            {
                // A null mask falls back to the shared defaultPayload array, so the caller can
                // omit it.
                mask = (byte[])defaultPayload;
            }
            NetFilter.NF_RULE rule = default(NetFilter.NF_RULE);
            rule.filteringFlag = 0u;
            // Shifting the converted 32-bit value right by 16 keeps its upper half as the 16-bit
            // port field.
            rule.remotePort = (ushort)(ToNetworkOrder(53) >> 16);
            rule.ip_family = (ushort)address.AddressFamily;
            rule.remoteIpAddress = address.GetAddressBytes();
            rule.remoteIpAddressMask = mask;
            AddFirewallRule(firewallClient, rule, 1, GetResourceString(15570));
        }

        /// <summary>
        /// Routes each excluded range through the external adapter when needed, and always adds an
        /// address filter rule for that range. A failure anywhere is logged, not thrown, and leaves
        /// ipRangesExcluded false so that a later call tries again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExcludeSplitTunnelIPRanges(AdapterBinding externNetworkAdapter)
        {
            if (ipRangesExcluded)
            {
                return;
            }
            // If the configuration lists no excluded ranges, there is nothing to do, and the flag
            // stays unset.
            if (((Array)GetExcludedIpRanges(GetFirewallParams(GetSettings(configuration)))).Length == 0)
            {
                return;
            }
            IDisposableLogger log = (IDisposableLogger)GetSubLogger(logger, GetResourceString(15606));
            try
            {
                AdapterInfo externInterface = new AdapterInfo();
                EnsureInstance();
                RefreshAdapter(externNetworkAdapter);
                // First throws if the adapter has no IPv4 address, which sends control to the
                // catch block.
                UnicastIPAddressInformation unicastIPAddressInformation = Enumerable.First(externNetworkAdapter.UnicastAddresses(), (UnicastIPAddressInformation w) => w.Address.AddressFamily == AddressFamily.InterNetwork);
                externInterface.Id = (int)GetInterfaceIndex(externNetworkAdapter);
                ((ILogger)log).Debug((string)FormatString(GetResourceString(15662), GetAddress(unicastIPAddressInformation), unicastIPAddressInformation.IPv4Mask, externInterface.Id));
                // This is the adapter's own subnet, used below to skip routes for ranges that are
                // already reachable on it.
                IPNetwork network = (IPNetwork)ParseIPNetwork(GetAddress(unicastIPAddressInformation), GetIPv4Mask(unicastIPAddressInformation));
                List<IpHelperNative.IpForwardRow> routes = NativeHelpers.GetRoutes().ToList();
                // With an empty routing table, an existing route cannot be detected, so the whole
                // pass is aborted.
                if (GetRouteCount(routes) == 0)
                {
                    throw new Exception(StringTable.GetString(15782));
                }
                bool routesAdded = false;
                foreach (IPNetwork range in IpNetworkExtensions.ToIpNetworks((IEnumerable<string>)GetExcludedIpRanges(GetFirewallParams(((Settings.Configuration)configuration).GetSettings()))))
                {
                    AddressMatcher matcher = new AddressMatcher();
                    matcher.Interface = externInterface;
                    WriteDebug(log, FormatString(GetResourceString(15830), range));
                    matcher.Destination = ToUInt32Value(range.Network);
                    matcher.Mask = ToUInt32Value(GetNetmask(range));
                    // Looks for the first existing route row that matcher.Matches accepts. If one
                    // is found, no duplicate route is added.
                    int index = routes.FindIndex(matcher.Matches);
                    if (index >= 0)
                    {
                        IpHelperNative.IpForwardRow existing = routes[index];
                        WriteDebug(log, string.Format((string)GetResourceString(15868), existing));
                    }
                    else if (NetworkContains(network, range))
                    {
                        WriteDebug(log, GetResourceString(15914));
                    }
                    else
                    {
                        // The route uses the external interface index. The returned row is kept so
                        // the route can be deleted later.
                        IpHelperNative.IpForwardRow item = NativeHelpers.AddRoute(range.Network, GetNetmask(range), matcher.Interface.Id, null);
                        WriteDebug(log, FormatString(GetResourceString(16032), item));
                        ((BackupSettings)GetBackup(configuration)).HideFirewallBackup.RoutesToDelete.Add(item);
                        routesAdded = true;
                    }
                    ((ILogger)log).Debug((string)FormatWithTwoArgs(GetResourceString(16104), GetNetwork(range), GetNetmask(range)));
                    // The filter rule is added in all three branches, even when no route was
                    // created.
                    AddAddressFilterRule((IPAddress)GetNetwork(range), (byte[])GetAddressBytes(GetNetmask(range)));
                }
                // This is set only after every range has been handled without an exception.
                ipRangesExcluded = true;
                if (routesAdded)
                {
                    // The backup is written only when RoutesToDelete gained entries in this pass.
                    SaveBackup(configuration);
                }
            }
            catch (Exception ex)
            {
                ((ILogger)log).Error(StringTable.GetString(16170), ex);
            }
            finally
            {
                DisposeObject(log);
            }
        }

        /// <summary>
        /// Unlike ExcludeSplitTunnelIPRanges, this method has no catch block, so any failure
        /// reaches the caller after the logger is disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AllowLoopbackDhcpAndWhiteLists()
        {
            IDisposableLogger log = ((Logger)logger).GetSubLogger((string)GetResourceString(16252));
            try
            {
                if (((ServiceSettings)GetSettings(configuration)).KillSwitchWhitelist.Length != 0)
                {
                    WriteDebug(log, GetResourceString(16316));
                    // Each whitelist entry becomes an address filter rule made from its network
                    // address and netmask bytes.
                    foreach (IPNetwork item in IpNetworkExtensions.ToIpNetworks(((Settings.Configuration)configuration).GetSettings().KillSwitchWhitelist))
                    {
                        AddAddressFilterRule(item.Network, ((IPAddress)GetNetmask(item)).GetAddressBytes());
                        WriteDebug(log, FormatString(GetResourceString(16378), item));
                    }
                }
                NetFilter.NF_RULE dhcpOutRule = default(NetFilter.NF_RULE);
                dhcpOutRule.filteringFlag = 0u;
                dhcpOutRule.ip_family = 2;
                dhcpOutRule.direction = 2;
                // Protocol 17 is UDP. Ports 68 (local) and 67 (remote) are the DHCP client and
                // server ports.
                dhcpOutRule.protocol = 17;
                dhcpOutRule.localIpAddress = (byte[])anyAddress;
                dhcpOutRule.localIpAddressMask = (byte[])defaultPayload;
                dhcpOutRule.remoteIpAddress = (byte[])defaultPayload;
                dhcpOutRule.remoteIpAddressMask = (byte[])defaultPayload;
                dhcpOutRule.localPort = (ushort)(ToNetworkOrder(68) >> 16);
                dhcpOutRule.remotePort = (ushort)(ToNetworkOrder(67) >> 16);
                ((FirewallClient)firewallClient).AddRule(dhcpOutRule, 1, (string)GetResourceString(16400));
                // This rule sets no address or mask arrays, so it matches on direction, family,
                // protocol and ports only.
                NetFilter.NF_RULE dhcpInRule = default(NetFilter.NF_RULE);
                dhcpInRule.filteringFlag = 0u;
                dhcpInRule.direction = 1;
                dhcpInRule.ip_family = 2;
                dhcpInRule.protocol = 17;
                dhcpInRule.localPort = (ushort)(ToNetworkOrder(68) >> 16);
                dhcpInRule.remotePort = (ushort)(ToNetworkOrder(67) >> 16);
                AddFirewallRule(firewallClient, dhcpInRule, 1, GetResourceString(16438));
                // When IPv4 and IPv6 loopback use different interface indexes, each one gets its
                // own call, and only the IPv6 one passes true. When they share an index, a single
                // call passes true.
                if (GetLoopbackInterfaceIndex() != GetIPv6LoopbackInterfaceIndex())
                {
                    SetPortFilter(GetLoopbackInterfaceIndex(), false);
                    SetPortFilter(GetIPv6LoopbackInterfaceIndex(), true);
                }
                else
                {
                    SetPortFilter(GetLoopbackInterfaceIndex(), true);
                }
            }
            finally
            {
                if (log != null)
                {
                    DisposeObject(log);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsInstanceCreated()
        {
            return activeSession != null;
        }

        /// <summary>
        /// Double-checked creation: the first check avoids taking the lock once a session exists.
        /// The check inside the lock stops a thread that waited from calling Connect again after
        /// another thread has set activeSession.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureInstance()
        {
            if (IsInstanceCreated())
            {
                return;
            }
            object lockObject = ruleLock;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                if (!IsInstanceCreated())
                {
                    activeSession = Connect();
                }
            }
            finally
            {
                // Monitor.Exit runs only if Enter actually acquired the lock, so an interrupted
                // Enter cannot cause an unbalanced Exit.
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
    }
}
