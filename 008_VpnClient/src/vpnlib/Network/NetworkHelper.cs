using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Calmedor.Common;
using NetworkRoutes;

namespace Calmedor.VpnLib.Helpers
{
    /// <summary>
    ///     Static class that helps for retrieving information about the VPN.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FlushArpCache()
        {
            var arpCache = ServiceContext.Instance.Configuration.PublicExternAdapter;

            // A null result makes the flush a silent no-op.
            arpCache?.FlushArpCache();
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnableInternet()
        {
            // Lifts the block the kill switch holds.
            ServiceContext.Instance.FreeFirewall();
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RejectReservedAddresses(params IPAddress[] ips)
        {
            // A null array, e.g. an explicit null passed to params, is a no-op rather than an
            // error.
            if (ips is null)
            {
                return;
            }

            // Null entries are skipped. IPv4 addresses always pass, since the IPv6 properties are
            // false for them, and an empty array passes too.
            if (ips.Where(ip => !(ip is null)).Any(ip => ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal))
            {
                throw new ArgumentException("Unicast address is required.");
            }
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetIpSettings()
        {
            ProcessHelper.Start("ipconfig", "/release");
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddHostsEntry(string ip, string url)
        {
            var hosts = new HostsFileEditor();
            hosts.Add(ip, url);

            // Runs after the hosts edit so cached lookups don't keep the old mapping.
            IpHelperNative.DnsFlushResolverCache();
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteHostsEntry(string ip)
        {
            var hosts = new HostsFileEditor();
            hosts.Delete(ip);

            IpHelperNative.DnsFlushResolverCache();
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteHostsEntries()
        {
            var hosts = new HostsFileEditor();
            hosts.DeleteAll();

            IpHelperNative.DnsFlushResolverCache();
        }


        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMACAddress()
        {
            var device = ServiceContext.Instance.Configuration.PublicExternAdapter;
            if (device != null)
                return device.MacAddress;

            // Kinds are probed in this order, and the first non-null adapter's result is returned.
            string[] devs = new string[] { "ethernet", "wireless", "ppp", "network" };
            for (int i = 0; i < devs.Length; i++)
            {
                string dev = devs[i];
                // A failure for one adapter kind is swallowed so the next kind in the list is
                // still tried.
                try
                {
                    var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.NetworkInterfaceType.ToString().ToLowerInvariant().Contains(dev));
                    if (adapter != null)
                    {
                        var mac = adapter.GetPhysicalAddress().ToString();
                        return mac;
                    }
                }
                catch (Exception)
                {
                }
            }
            // When no kind yields an adapter, callers get an empty string instead of an exception.
            return string.Empty;
        }

        /// <summary>Removes the NetFilter driver the kill switch installed, as the service is uninstalled.</summary>
        public static void UninstalNF()
        {
            HideFirewall.UninstallDriver();
        }

        /// <summary>A TCP port of the loopback address that no listener holds right now.</summary>
        public static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
