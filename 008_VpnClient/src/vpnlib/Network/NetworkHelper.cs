using System;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

namespace vpnlib.Network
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
            var arpCache = ObjectHelper.wCsx7ogl7n();

            // A null result makes the flush a silent no-op.
            arpCache?.sBaD2bAhdJ();
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnableInternet()
        {
            var networkSharing = VpnAdapter.DrnxW08s2L();

            networkSharing.eVGdKGOGeX();
            // Runs after the adapter change so the status reflects it.
            NetworkStatus.UgWVfQZgmn();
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
            NetshRunner.OdOD3jgyMG("ipconfig /release");
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddHostsEntry(string ip, string url)
        {
            var hosts = new HostsFileEditor();
            hosts.RBbxmHMosV(ip, url);

            // Runs after the hosts edit so cached lookups don't keep the old mapping.
            JQ2cc5PsZmddcZLw6BI.jC1GA5P3sJpx7QWpp0c.uFfD7B5O9W();
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteHostsEntry(string ip)
        {
            var hosts = new HostsFileEditor();
            hosts.NypxIpP0nH(ip);

            JQ2cc5PsZmddcZLw6BI.jC1GA5P3sJpx7QWpp0c.uFfD7B5O9W();
        }

        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteHostsEntries()
        {
            var hosts = new HostsFileEditor();
            hosts.IKXxQ8gehs();

            JQ2cc5PsZmddcZLw6BI.jC1GA5P3sJpx7QWpp0c.uFfD7B5O9W();
        }


        /// <summary>
        /// MethodImplOptions.NoInlining - Specifies that the method cannot be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMACAddress()
        {
            var device = ObjectHelper.wCsx7ogl7n();
            if (device != null)
                return device.qLEDwSNwlc();

            // Kinds are probed in this order, and the first non-null adapter's result is returned.
            string[] devs = new string[] { "ethernet", "wireless", "ppp", "network" };
            for (int i = 0; i < devs.Length; i++)
            {
                string dev = devs[i];
                // A failure for one adapter kind is swallowed so the next kind in the list is
                // still tried.
                try
                {
                    var adapter = ObjectConverter.Xw0DMZXttZ(dev);
                    if (adapter != null)
                    {
                        var mac = adapter.qLEDwSNwlc();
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
    }
}
