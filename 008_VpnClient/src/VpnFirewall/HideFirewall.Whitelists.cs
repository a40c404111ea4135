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
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddRule_AllowDns(IPAddress address, byte[] mask = null)
        {
            // A null mask falls back to the shared default payload.
            if (mask == null)
            {
                mask = (byte[])defaultPayload;
            }
            NetFilter.NF_RULE rule = default(NetFilter.NF_RULE);
            rule.filteringFlag = 0u;
            // Keeps the upper 16 bits of the converted value as the port field, here DNS port 53.
            rule.remotePort = (ushort)(ToNetworkOrder(53) >> 16);
            // The rule's address family follows the address, so one method serves both IPv4 and
            // IPv6 servers.
            rule.ip_family = (ushort)address.AddressFamily;
            rule.remoteIpAddress = address.GetAddressBytes();
            rule.remoteIpAddressMask = mask;
            AddFirewallRule(firewallClient, rule, 1, GetResourceString(15570));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExcludeSplitTunnelIPRanges(AdapterBinding externNetworkAdapter)
        {
            // Runs once per flag lifetime; the flag is set only after every range is processed, so
            // a failed pass is retried on the next call.
            if (ipRangesExcluded)
            {
                return;
            }
            if (((Array)GetExcludedIpRanges(GetFirewallParams(GetSettings(configuration)))).Length == 0)
            {
                return;
            }
            IDisposableLogger val = (IDisposableLogger)GetSubLogger(logger, GetResourceString(15606));
            try
            {
                ExternInterface externInterface = new ExternInterface();
                EnsureInstance();
                RefreshAdapter(externNetworkAdapter);
                // First throws when the adapter has no IPv4 address; the catch below logs it and
                // leaves the flag unset.
                UnicastIPAddressInformation unicastIPAddressInformation = Enumerable.First(externNetworkAdapter.UnicastAddresses(), (UnicastIPAddressInformation w) => w.Address.AddressFamily == AddressFamily.InterNetwork);
                externInterface.Id = (int)GetInterfaceIndex(externNetworkAdapter);
                ((ILogger)val).Debug((string)FormatString(GetResourceString(15662), GetAddress(unicastIPAddressInformation), unicastIPAddressInformation.IPv4Mask, externInterface.Id));
                IPNetwork network = (IPNetwork)ParseIPNetwork(GetAddress(unicastIPAddressInformation), GetIPv4Mask(unicastIPAddressInformation));
                List<IpHelperNative.IpForwardRow> obj = NativeHelpers.GetRoutes().ToList();
                // An empty entry list is treated as an error rather than a first-time setup.
                if (GetListCount(obj) == 0)
                {
                    throw new Exception(StringTable.GetString(15782));
                }
                bool flag = false;
                foreach (IPNetwork network2 in IpNetworkExtensions.ToIpNetworks((IEnumerable<string>)GetExcludedIpRanges(GetFirewallParams(((Settings.Configuration)configuration).GetSettings()))))
                {
                    AddressMatcher matcher = new AddressMatcher();
                    matcher.Interface = externInterface;
                    WriteDebug(val, FormatString(GetResourceString(15830), network2));
                    matcher.Destination = ToUInt32Value(network2.Network);
                    matcher.Mask = ToUInt32Value(GetNetmask(network2));
                    // A range already recorded is not added again, which keeps repeated runs from
                    // duplicating entries.
                    int index = obj.FindIndex(matcher.Matches);
                    if (index >= 0)
                    {
                        IpHelperNative.IpForwardRow existing = obj[index];
                        WriteDebug(val, string.Format((string)GetResourceString(15868), existing));
                    }
                    else if (NetworkContains(network, network2))
                    {
                        WriteDebug(val, GetResourceString(15914));
                    }
                    else
                    {
                        IpHelperNative.IpForwardRow item = NativeHelpers.AddRoute(network2.Network, GetNetmask(network2), matcher.Interface.Id, null);
                        WriteDebug(val, FormatString(GetResourceString(16032), item));
                        ((BackupSettings)GetBackup(configuration)).HideFirewallBackup.RoutesToDelete.Add(item);
                        flag = true;
                    }
                    ((ILogger)val).Debug((string)FormatWithTwoArgs(GetResourceString(16104), GetNetwork(network2), GetNetmask(network2)));
                    AddAddressFilterRule((IPAddress)GetNetwork(network2), (byte[])GetAddressBytes(GetNetmask(network2)));
                }
                ipRangesExcluded = true;
                // Reload only when entries were added, so an unchanged configuration is not
                // reloaded.
                if (flag)
                {
                    SaveBackup(configuration);
                }
            }
            catch (Exception ex)
            {
                ((ILogger)val).Error(StringTable.GetString(16170), ex);
            }
            finally
            {
                DisposeObject(val);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AllowLoopbackDhcpAndWhiteLists()
        {
            IDisposableLogger val = ((Logger)logger).GetSubLogger((string)GetResourceString(16252));
            try
            {
                // An empty whitelist adds no address rules, but the DHCP and loopback rules below
                // are always added.
                if (((ServiceSettings)GetSettings(configuration)).KillSwitchWhitelist.Length != 0)
                {
                    WriteDebug(val, GetResourceString(16316));
                    foreach (IPNetwork item in IpNetworkExtensions.ToIpNetworks(((Settings.Configuration)configuration).GetSettings().KillSwitchWhitelist))
                    {
                        AddAddressFilterRule(item.Network, ((IPAddress)GetNetmask(item)).GetAddressBytes());
                        WriteDebug(val, FormatString(GetResourceString(16378), item));
                    }
                }
                NetFilter.NF_RULE dhcpOutRule = default(NetFilter.NF_RULE);
                dhcpOutRule.filteringFlag = 0u;
                // 2 is AddressFamily.InterNetwork and protocol 17 is UDP, so both DHCP rules cover
                // IPv4 UDP only.
                dhcpOutRule.ip_family = 2;
                dhcpOutRule.direction = 2;
                dhcpOutRule.protocol = 17;
                dhcpOutRule.localIpAddress = (byte[])anyAddress;
                dhcpOutRule.localIpAddressMask = (byte[])defaultPayload;
                dhcpOutRule.remoteIpAddress = (byte[])defaultPayload;
                dhcpOutRule.remoteIpAddressMask = (byte[])defaultPayload;
                // 68 is the DHCP client port and 67 the server port.
                dhcpOutRule.localPort = (ushort)(ToNetworkOrder(68) >> 16);
                dhcpOutRule.remotePort = (ushort)(ToNetworkOrder(67) >> 16);
                ((FirewallClient)firewallClient).AddRule(dhcpOutRule, 1, (string)GetResourceString(16400));
                NetFilter.NF_RULE dhcpInRule = default(NetFilter.NF_RULE);
                dhcpInRule.filteringFlag = 0u;
                dhcpInRule.direction = 1;
                dhcpInRule.ip_family = 2;
                dhcpInRule.protocol = 17;
                dhcpInRule.localPort = (ushort)(ToNetworkOrder(68) >> 16);
                dhcpInRule.remotePort = (ushort)(ToNetworkOrder(67) >> 16);
                AddFirewallRule(firewallClient, dhcpInRule, 1, GetResourceString(16438));
                // When IPv4 and IPv6 share one loopback interface, it is filtered once, with true.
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
                if (val != null)
                {
                    DisposeObject(val);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsInstanceCreated()
        {
            return activeSession != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureInstance()
        {
            // Unlocked check first to skip the lock once a session exists.
            if (IsInstanceCreated())
            {
                return;
            }
            object obj = ruleLock;
            bool flag = false;
            try
            {
                Monitor.Enter(obj, ref flag);
                // Checked again under the lock so two threads cannot both call Connect.
                if (!IsInstanceCreated())
                {
                    activeSession = Connect();
                }
            }
            finally
            {
                // Exit only if Enter actually took the lock.
                if (flag)
                {
                    Monitor.Exit(obj);
                }
            }
        }
    }
}
