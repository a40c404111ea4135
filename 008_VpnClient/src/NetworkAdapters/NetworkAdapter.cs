/*
 * Wraps one local network interface, found by interface index, by Id or name, by caption plus
 * name, or from a given object, and pairs it with a WMI Win32_NetworkAdapterConfiguration object
 * that is looked up again on each request. Reads such as addresses, DNS lists, Wi-Fi info and byte
 * counters go through the cached NetworkInterface snapshot, and Refresh swaps that snapshot for
 * the current one with the same Id. DNS changes go through SetDnsServers. Depending on the
 * configuration's IPEnabled value and the IP version, it writes through DnsLookup, calls the WMI
 * SetDNSServerSearchOrder method, or runs a series of IPv6 commands. Most lookups catch exceptions
 * and fall back to empty or false results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AdapterInfo;
using RegistryTools;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using NetworkInterfaces;
using NetworkLogging;
using NetworkRoutes;
using ProcessExecution;
using Protocols;
using Resources;
using Timing;
using Tunneling;
using VpnClient2;
using WlanScan;

namespace NetworkAdapters
{
    internal class NetworkAdapter : INetworkAdapterInfo, IPublicNetworkAdapter, ITimestampSource
    {
        private readonly ILogger logger;

        /// <summary>
        /// The snapshot is not readonly because Refresh replaces it with a newer object of the same
        /// Id, so values read from it may be stale until Refresh runs.
        /// </summary>
        private NetworkInterface networkInterface;

        /// <summary>
        /// Each constructor sets how the configuration is found. GetConfiguration calls it every
        /// time, so each call runs a fresh WMI query and returns a new object, which SetDnsServers
        /// disposes.
        /// </summary>
        private readonly Func<ManagementObject> configurationProvider;

        /// <summary>
        /// Picks the first interface whose InterfaceIndexHelper index equals index and throws
        /// ArgumentException if none matches; the configuration is later matched by index after a
        /// Refresh.
        /// </summary>
        internal NetworkAdapter(int index)
        {
            logger = LoggerFactory.Get("DummyAdapter");
            networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault((NetworkInterface n) => InterfaceIndexHelper.GetInterfaceIndex(n) == index);
            if (networkInterface == null)
            {
                throw new ArgumentException("Invalid index");
            }
            configurationProvider = delegate
            {
                return FindConfigurationByIndex(this);
            };
        }

        /// <summary>
        /// A null key throws before the search. Otherwise the first interface in the given array
        /// whose Id or Name equals the key wins.
        /// </summary>
        internal NetworkAdapter(NetworkInterface[] interfaces, string key)
        {
            logger = LoggerFactory.Get("DummyAdapter");
            if (key == null)
            {
                throw new ArgumentNullException("adapterKey");
            }

            networkInterface = interfaces.FirstOrDefault((NetworkInterface n) => n.Id == key || n.Name == key);
            if (networkInterface == null)
            {
                throw new ArgumentException("Fast user switching for WE");
            }

            configurationProvider = () => FindConfigurationByIndex(this);
        }

        /// <summary>The adapter whose interface Id or name is the key.</summary>
        internal NetworkAdapter(string key)
            : this(NetworkInterface.GetAllNetworkInterfaces(), key)
        {
        }

        /// <summary>
        /// The interface is chosen by its Name, but the WMI configuration is matched by its Caption
        /// property against caption, so the two are found by different keys; both arguments must be
        /// non-null.
        /// </summary>
        internal NetworkAdapter(string caption, string name)
        {
            logger = LoggerFactory.Get("DummyAdapter");
            if (caption == null)
            {
                throw new ArgumentNullException("netmask");
            }

            if (name == null)
            {
                throw new ArgumentNullException("gateway");
            }

            NetworkInterface[] array = NetworkInterface.GetAllNetworkInterfaces();
            networkInterface = array.FirstOrDefault((NetworkInterface n) => n.Name == name);
            if (networkInterface == null)
            {
                throw new ArgumentException(StringResources.GetString(9128));
            }

            configurationProvider = delegate
            {
                return FindConfiguration("Win32_NetworkAdapterConfiguration", (ManagementObject o) => Convert.ToString(o["Caption"]) == caption);
            };
        }

        /// <summary>
        /// A null interface or one of type Ppp is rejected before it is stored.
        /// </summary>
        internal NetworkAdapter(NetworkInterface networkInterface)
        {
            logger = LoggerFactory.Get("DummyAdapter");
            if (networkInterface == null)
            {
                throw new ArgumentNullException("networkInterface");
            }

            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp)
            {
                throw new ArgumentException("Fast user switching for vpn mode");
            }

            this.networkInterface = networkInterface;
            configurationProvider = FindOwnConfiguration;
        }

        /// <summary>
        /// Returns null for any interface that is not Wireless80211; otherwise the Id is parsed as
        /// a Guid, and Guid.Parse throws if the Id is not in GUID form.
        /// </summary>
        public WifiInfo GetWifiInfo()
        {
            if (InterfaceKind() != NetworkInterfaceType.Wireless80211)
            {
                return null;
            }

            return (WifiInfo)WlanNative.GetWifiInfo(Guid.Parse(AdapterGuid()));
        }

        public string MacAddress => networkInterface.GetPhysicalAddress().ToString();

        /// <summary>
        /// Both ITimestampSource members read the IPv4 statistics: the start value is the bytes
        /// received and the end value the bytes sent, each read at call time.
        /// </summary>
        long ITimestampSource.GetStartTicks()
        {
            return networkInterface.GetIPv4Statistics().BytesReceived;
        }

        long ITimestampSource.GetEndTicks()
        {
            return networkInterface.GetIPv4Statistics().BytesSent;
        }

        public string AdapterGuid()
        {
            return networkInterface.Id;
        }

        public string Name => networkInterface.Name;

        public NetworkInterfaceType InterfaceKind()
        {
            return networkInterface.NetworkInterfaceType;
        }

        /// <summary>
        /// Any exception from reading the IP properties yields an empty list instead of
        /// propagating.
        /// </summary>
        internal ICollection<IPAddress> DhcpServerAddresses()
        {
            try
            {
                return networkInterface.GetIPProperties().DhcpServerAddresses;
            }
            catch (Exception)
            {
                return new List<IPAddress>();
            }
        }

        /// <summary>
        /// True only if some unicast address is IPv6 and not link-local, so an adapter holding only
        /// IPv4 addresses or only fe80:: addresses returns false.
        /// </summary>
        public bool IsConnected()
        {
            return UnicastAddresses().Any((UnicastIPAddressInformation a) => a.Address.AddressFamily == AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal);
        }

        public ICollection<UnicastIPAddressInformation> UnicastAddresses()
        {
            try
            {
                return networkInterface.GetIPProperties().UnicastAddresses;
            }
            catch (Exception)
            {
                return new List<UnicastIPAddressInformation>();
            }
        }

        /// <summary>
        /// Try.Catch turns an exception from the property check into false, as in HasIPv6.
        /// </summary>
        internal bool HasIPv4()
        {
            return Try.Catch<bool>(SupportsIPv4, false);
        }

        internal bool HasIPv6()
        {
            return Try.Catch<bool>(SupportsIPv6, false);
        }

        /// <summary>
        /// Fills four lists, stored and named for IPv4 and for IPv6; a read or parse failure in one
        /// leaves only that list empty.
        /// </summary>
        public IpAddressGroups GetDnsServerLists()
        {
            IpAddressGroups groups = new IpAddressGroups();
            groups.GetStoredIpv4DnsServers().AddRange(GetStoredDnsServers(IpVersion.IPv4));
            groups.GetNamedIpv4DnsServers().AddRange(GetNamedDnsServers(IpVersion.IPv4));
            groups.GetStoredIpv6DnsServers().AddRange(GetStoredDnsServers(IpVersion.IPv6));
            groups.GetNamedIpv6DnsServers().AddRange(GetNamedDnsServers(IpVersion.IPv6));
            return groups;
        }

        internal bool ApplyDnsServers(IPAddress[] addresses, IpVersion version)
        {
            IPAddress anyAddress = (version == IpVersion.IPv6) ? IPAddress.IPv6Any : IPAddress.Any;
            if (!addresses.IsEmptyOrWithNulls())
            {
                if (addresses.All((IPAddress n) => !object.Equals(n, anyAddress)))
                {
                    string text = ((version != IpVersion.IPv6) ? "ip address" : "ip6 address");
                    ProcessExecution.ProcessRunner.RunProcess(string.Concat("Dns addresses for Network Interface: ", text, " list contains only any addresses"), logger);
                    SetDnsServers((from a in addresses
                        select a.ToString()).ToArray(), version);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every failure, including a missing configuration, is caught at the outer level and
        /// logged as a warning, so callers never see an exception.
        /// </summary>
        internal void SetDnsServers(string[] addresses, IpVersion version)
        {
            try
            {
                ManagementObject managementObject = Try.Catch<ManagementObject>(GetConfiguration, null);
                if (managementObject == null)
                {
                    throw new Exception("Management class client NetworkInterfaceData not found");
                }

                try
                {
                    // If the configuration reports IPEnabled false, the list is written through
                    // DnsLookup for this adapter's Id, and neither WMI nor the commands run.
                    if (!Convert.ToBoolean(managementObject["IPEnabled"]))
                    {
                        DnsLookup.SetValueList(AdapterGuid(), addresses, version);
                        return;
                    }

                    if (version == IpVersion.IPv4)
                    {
                        ApplyDnsSearchOrder(managementObject, addresses);
                        return;
                    }

                    // For IPv6, an empty or null-holding list deletes all DNS servers of the
                    // interface by name.
                    if (addresses.IsEmptyOrWithNulls())
                    {
                        ProcessExecution.ProcessRunner.RunProcess("interface ipv6 delete dnsservers \"" + Name + "\" all", logger);
                        return;
                    }

                    // Zone indexes are stripped before Distinct, so fe80::1%3 and fe80::1%5
                    // collapse to one entry. The first entry is set as primary and the rest are
                    // added from index 2: [a, b, c] gives a primary, b index=2, c index=3.
                    List<string> list = addresses.Select(RemoveZoneIndex).Distinct().ToList();
                    ProcessExecution.ProcessRunner.RunProcess("interface ipv6 set dnsservers \"" + Name + "\" static " + list[0] + " primary", logger);
                    for (int i = 1; i < list.Count; i++)
                    {
                        ProcessExecution.ProcessRunner.RunProcess(string.Format("interface ipv6 add dnsservers \"{0}\" {1} index={2}", Name, list[i], i + 1), logger);
                    }
                }
                finally
                {
                    // The finally block disposes the WMI object on every path, including the early
                    // returns above.
                    managementObject.Dispose();
                }
            }
            catch (Exception exc)
            {
                logger.Warn(string.Format("Can't apply dns addresses for {0} adapter. {1}", Name, exc));
            }
        }

        /// <summary>
        /// Logs the metric with the adapter name, then runs a process with a string built from the
        /// interface name and the metric.
        /// </summary>
        public void SetPriority(int metric)
        {
            logger.Debug(string.Format("Attempt to delete not existing route {0} ({1})", metric, Name));
            ProcessExecution.ProcessRunner.RunProcess(string.Format("Access denied to {0} {1}", networkInterface.Name, metric), logger);
        }

        public uint GetInterfaceIndex()
        {
            return InterfaceIndexHelper.GetInterfaceIndex(networkInterface);
        }

        /// <summary>
        /// Refresh runs first so the index belongs to the current snapshot. An index of 0 is
        /// skipped with a warning, and a nonzero result from FlushIpNetTable is logged but not
        /// thrown.
        /// </summary>
        public void FlushArpCache()
        {
            Refresh();
            uint index = GetInterfaceIndex();
            if (index == 0)
            {
                logger.Warn("error while deleting ip from arp (no arp enrty)");
                return;
            }

            uint error = IpHelperNative.FlushIpNetTable(index);
            if (error != 0)
            {
                logger.Warn(string.Format("DispatchFeaturesConfigurationDidChange error repairing {0}, ip = {1}, error = {2}", Name, index, error));
            }
        }

        /// <summary>
        /// If IPv6 is missing after a refresh, an OpenVpnLauncher for "ipv6" is started with the
        /// adapter Id. It then refreshes and checks again, logging either success or a warning
        /// without throwing.
        /// </summary>
        internal void EnsureIPv6()
        {
            Refresh();
            if (HasIPv6())
            {
                return;
            }

            logger.Debug("error installing ipv4 failure ip routing " + AdapterGuid());
            new OpenVpnLauncher("ipv6").StartProcessWithRetry(AdapterGuid(), LogSeverity.Info, LogCategory.Ipv6);
            Refresh();
            if (HasIPv6())
            {
                logger.Debug("installed ipv6 ip routing");
                return;
            }

            logger.Warn("registry install ipv4 after restarting the ip");
        }

        /// <summary>True when the adapter already uses exactly these DNS servers of that IP version.</summary>
        internal bool HasDnsServers(IPAddress[] addresses, IpVersion version)
        {
            var wanted = (addresses ?? new IPAddress[0]).Where(a => a != null).Select(a => a.ToString());
            return new HashSet<string>(GetServerAddresses(version)).SetEquals(wanted);
        }

        /// <summary>The DNS servers the adapter uses now, of one IP version.</summary>
        internal string[] GetServerAddresses(IpVersion version = IpVersion.IPv4)
        {
            var family = version == IpVersion.IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            // Only addresses of the requested family are kept; any exception yields an empty
            // array.
            return Try.Catch(() => networkInterface.GetIPProperties().DnsAddresses.Where(a => a.AddressFamily == family).Select(a => a.ToString()).ToArray(), new string[0]);
        }

        internal void SetServerAddresses(string[] addresses)
        {
            SetDnsServers(addresses, IpVersion.IPv4);
        }

        /// <summary>Sets the adapter's MTU for IPv4 and IPv6 until the next restart.</summary>
        internal void SetMtu(int mtu)
        {
            // Runs netsh once per family with store=active, so the value is not persisted.
            foreach (var family in new[] { "ipv4", "ipv6" })
                ProcessHelper.Start("netsh", string.Format("interface {0} set subinterface \"{1}\" mtu={2} store=active", family, Name, mtu), logger);
        }

        public override string ToString()
        {
            return Name;
        }

        public void Refresh()
        {
            // Matches by Id through HasSameId. If the interface is gone, it warns and keeps the
            // old snapshot, so later calls still use stale data.
            NetworkInterface current = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(HasSameId);
            if (current == null)
            {
                logger.Warn("no adapter key");
            }
            else
            {
                networkInterface = current;
            }
        }

        private List<IPAddress> GetStoredDnsServers(IpVersion version)
        {
            // A single entry that fails IPAddress.Parse makes the whole list empty, and the same
            // holds for the named list below.
            return Try.Catch((Func<List<IPAddress>>)(() => DnsLookup.ReadStoredItems(AdapterGuid(), version).Select(IPAddress.Parse).ToList()), new List<IPAddress>());
        }

        private List<IPAddress> GetNamedDnsServers(IpVersion version)
        {
            return Try.Catch((Func<List<IPAddress>>)(() => DnsLookup.ReadNamedItems(AdapterGuid(), version).Select(IPAddress.Parse).ToList()), new List<IPAddress>());
        }

        private void ApplyDnsSearchOrder(ManagementObject configuration, string[] addresses)
        {
            ManagementBaseObject parameters = configuration.GetMethodParameters("SetDNSServerSearchOrder");
            if (addresses.IsEmptyOrWithNulls())
            {
                // A null search order is passed when the list is empty or holds nulls.
                parameters["DNSServerSearchOrder"] = null;
            }
            else
            {
                parameters["DNSServerSearchOrder"] = addresses;
            }

            uint result = Convert.ToUInt32(configuration.InvokeMethod("SetDNSServerSearchOrder", parameters, null)["ReturnValue"]);
            // Return codes 0 and 84 pass silently; any other code is logged as a warning with the
            // adapter name.
            if (result != 0 && result != 84)
            {
                logger.Warn(string.Format("Get dns servers return code {0} for {1}", Name, result));
            }
        }

        private static string RemoveZoneIndex(string address)
        {
            // Ordinal search for the first '%'; "fe80::1%12" becomes "fe80::1", and an address
            // without '%' is returned unchanged.
            int index = address.IndexOf("%", StringComparison.Ordinal);
            return (index < 0) ? address : address.Remove(index);
        }

        private static ManagementObject FindConfiguration(string className, Func<ManagementObject, bool> predicate)
        {
            // Enumerates every instance of the class and returns the first match, or null if none
            // matches.
            ManagementClass managementClass = new ManagementClass(className);
            return managementClass.GetInstances().Cast<ManagementObject>().FirstOrDefault(predicate);
        }

        private static ManagementObject FindConfigurationByIndex(NetworkAdapter adapter)
        {
            // Refreshes before reading the index so the WMI query uses the interface's current
            // index.
            adapter.Refresh();
            uint index = adapter.GetInterfaceIndex();
            return FindConfiguration("Win32_NetworkAdapterConfiguration", (ManagementObject o) => Convert.ToUInt32(o[StringResources.GetString(29980)]) == index);
        }

        private ManagementObject FindOwnConfiguration()
        {
            return FindConfigurationByIndex(this);
        }

        private bool SupportsIPv4()
        {
            return networkInterface.GetIPProperties().GetIPv4Properties() != null;
        }

        private bool SupportsIPv6()
        {
            return networkInterface.GetIPProperties().GetIPv6Properties() != null;
        }

        private ManagementObject GetConfiguration()
        {
            return configurationProvider();
        }

        /// <summary>
        /// Compares only the Id against this adapter's current Id; this is the key Refresh uses to
        /// find the same adapter again.
        /// </summary>
        private bool HasSameId(NetworkInterface candidate)
        {
            return candidate.Id == AdapterGuid();
        }
    }
}
