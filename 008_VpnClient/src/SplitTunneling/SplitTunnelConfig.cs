/*
 * Holds split-tunnel settings in plain get/set properties: two DNS address arrays, one for IPv6,
 * and a tunnel mode, with no checks on assigned values.
 */
using System.Net;
using Calmedor.ComLib;

namespace SplitTunneling
{
    internal class SplitTunnelConfig
    {
        /// <summary>
        /// Null until assigned; arrays are references, so the stored array is the caller's own and
        /// later edits to it show here.
        /// </summary>
        private IPAddress[] dnsAddresses;

        private IPAddress[] dnsAddressesV6;

        private SplitTunnelMode tunnelMode;

        public IPAddress[] DnsAddresses
        {
            get
            {
                return dnsAddresses;
            }
            set
            {
                dnsAddresses = value;
            }
        }

        public IPAddress[] DnsAddressesV6
        {
            get
            {
                return dnsAddressesV6;
            }
            set
            {
                dnsAddressesV6 = value;
            }
        }

        public SplitTunnelMode TunnelMode
        {
            get
            {
                return tunnelMode;
            }
            set
            {
                tunnelMode = value;
            }
        }
    }
}
