using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using ComLib;
using Calmedor.Common.Logging;
using vpnlib;

namespace VpnFirewall
{
    internal partial class CallWrappers
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddRule_AllowDns(IPAddress address, byte[] mask = null)
        {
            // A null mask falls back to the shared default payload.
            if (mask == null)
            {
                mask = (byte[])defaultPayload;
            }
            FilterRule addressBlockIPv = default(FilterRule);
            addressBlockIPv.Timestamp = 0u;
            // Keeps the upper 16 bits of the converted value as the port field, here DNS port 53.
            addressBlockIPv.Version = (ushort)(ToNetworkOrder(53) >> 16);
            // The rule's address family follows the address, so one method serves both IPv4 and
            // IPv6 servers.
            addressBlockIPv.Reserved = (ushort)address.AddressFamily;
            addressBlockIPv.Token = address.GetAddressBytes();
            addressBlockIPv.Secret = mask;
            FilterRule rule = addressBlockIPv;
            AddFirewallRule(firewall2, rule, 1, GetResourceString(15570));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExcludeSplitTunnelIPRanges(ItemCollection externNetworkAdapter)
        {
            // Runs once per flag lifetime; the flag is set only after every range is processed, so
            // a failed pass is retried on the next call.
            if (ipRangesExcluded)
            {
                return;
            }
            if (((Array)GetExcludedIpRanges(GetFirewallParams(GetConfigData(configuration)))).Length == 0)
            {
                return;
            }
            IDisposableLogger val = (IDisposableLogger)GetSubLogger2(logger, GetResourceString(15606));
            try
            {
                AdapterInfo adapterInfo = new AdapterInfo();
                EnsureInstance();
                TerminateTunnel(externNetworkAdapter);
                // First throws when the adapter has no IPv4 address; the catch below logs it and
                // leaves the flag unset.
                UnicastIPAddressInformation unicastIPAddressInformation = Enumerable.First(externNetworkAdapter.GetUnicastAddresses(), (UnicastIPAddressInformation w) => w.Address.AddressFamily == AddressFamily.InterNetwork);
                adapterInfo.Id = (int)GetAdapterIndex(externNetworkAdapter);
                ((ILogger)val).Debug((string)FormatString(GetResourceString(15662), GetUnicastAddress(unicastIPAddressInformation), unicastIPAddressInformation.IPv4Mask, adapterInfo.Id));
                IPNetwork network = (IPNetwork)ParseIPNetwork(GetUnicastAddress(unicastIPAddressInformation), GetIPv4Mask(unicastIPAddressInformation));
                List<ConnectionGuard.GuardEntry> obj = ResourceManager.GetEntries().ToList();
                // An empty entry list is treated as an error rather than a first-time setup.
                if (GetListCount(obj) == 0)
                {
                    throw new Exception(StringTable.GetString(15782));
                }
                bool flag = false;
                foreach (IPNetwork network2 in NetworkListParser.Parse((IEnumerable<string>)GetExcludedIpRanges(GetFirewallParams(((Configuration)configuration).GetSettings()))))
                {
                    AddressMatcher matcher = new AddressMatcher();
                    matcher.Rule = adapterInfo;
                    WriteDebug(val, FormatString(GetResourceString(15830), network2));
                    matcher.FirstKey = ToUInt32Value(network2.Network);
                    matcher.SecondKey = ToUInt32Value(GetNetmask(network2));
                    // A range already recorded is not added again, which keeps repeated runs from
                    // duplicating entries.
                    int index = obj.FindIndex(matcher.Matches);
                    if (index >= 0)
                    {
                        ConnectionGuard.GuardEntry existing = obj[index];
                        WriteDebug(val, string.Format((string)GetResourceString(15868), existing));
                    }
                    else if (NetworkContains(network, network2))
                    {
                        WriteDebug(val, GetResourceString(15914));
                    }
                    else
                    {
                        ConnectionGuard.GuardEntry item = ResourceManager.CreateEntry(network2.Network, GetNetmask(network2), matcher.Rule.Id, null);
                        WriteDebug(val, FormatString(GetResourceString(16032), item));
                        ((ConnectionContext)GetConfigValue(configuration)).Filters.Entries.Add(item);
                        flag = true;
                    }
                    ((ILogger)val).Debug((string)FormatWithTwoArgs(GetResourceString(16104), GetNetwork(network2), GetNetmask(network2)));
                    AddAddressFilterRule((IPAddress)GetNetwork(network2), (byte[])GetAddressBytes2(GetNetmask(network2)));
                }
                ipRangesExcluded = true;
                // Reload only when entries were added, so an unchanged configuration is not
                // reloaded.
                if (flag)
                {
                    ReloadConfiguration(configuration);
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
                if (((ServiceSettings)GetConfigData(configuration)).KillSwitchWhitelist.Length != 0)
                {
                    WriteDebug(val, GetResourceString(16316));
                    foreach (IPNetwork item in NetworkListParser.Parse(((Configuration)configuration).GetSettings().KillSwitchWhitelist))
                    {
                        AddAddressFilterRule(item.Network, ((IPAddress)GetNetmask(item)).GetAddressBytes());
                        WriteDebug(val, FormatString(GetResourceString(16378), item));
                    }
                }
                FilterRule addressBlockIPv = default(FilterRule);
                addressBlockIPv.Timestamp = 0u;
                // 2 is AddressFamily.InterNetwork and protocol 17 is UDP, so both DHCP rules cover
                // IPv4 UDP only.
                addressBlockIPv.Reserved = 2;
                addressBlockIPv.Kind = 2;
                addressBlockIPv.Flags = 17;
                addressBlockIPv.Key1 = (byte[])dnsLock;
                addressBlockIPv.Key2 = (byte[])defaultPayload;
                addressBlockIPv.Token = (byte[])defaultPayload;
                addressBlockIPv.Secret = (byte[])defaultPayload;
                // 68 is the DHCP client port and 67 the server port.
                addressBlockIPv.Port = (ushort)(ToNetworkOrder(68) >> 16);
                addressBlockIPv.Version = (ushort)(ToNetworkOrder(67) >> 16);
                FilterRule rule = addressBlockIPv;
                ((FilterEngine)firewall2).AddRule(rule, 1, (string)GetResourceString(16400));
                FilterRule addressBlockIPv2 = default(FilterRule);
                addressBlockIPv2.Timestamp = 0u;
                addressBlockIPv2.Kind = 1;
                addressBlockIPv2.Reserved = 2;
                addressBlockIPv2.Flags = 17;
                addressBlockIPv2.Port = (ushort)(ToNetworkOrder(68) >> 16);
                addressBlockIPv2.Version = (ushort)(ToNetworkOrder(67) >> 16);
                FilterRule rule2 = addressBlockIPv2;
                AddFirewallRule(firewall2, rule2, 1, GetResourceString(16438));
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
