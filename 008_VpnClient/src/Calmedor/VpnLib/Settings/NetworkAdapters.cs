using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calmedor.Common;
using DnsProtection;
using NetworkAdapter = global::NetworkAdapters.NetworkAdapter;

namespace Calmedor.VpnLib.Settings
{
    /// <summary>
    /// The adapters a VPN session brought up, in the order the protocol registered them; the first is the
    /// session's own adapter. It also keeps the session's request for DNS leak protection and carries it out.
    /// </summary>
    public class NetworkAdapters
    {
        private readonly List<NetworkAdapter> adapters = new List<NetworkAdapter>();
        private bool dnsProtected;

        internal void Add(NetworkAdapter adapter)
        {
            if (adapter == null)
                throw new ArgumentNullException(nameof(adapter));
            lock (adapters)
                adapters.Add(adapter);
        }

        internal NetworkAdapter Default
        {
            get
            {
                lock (adapters)
                    return adapters.FirstOrDefault();
            }
        }

        internal NetworkAdapter[] GetAdapters()
        {
            lock (adapters)
                return adapters.ToArray();
        }

        /// <summary>Sets the DNS servers of the session's adapter on the machine's other adapters, and back.</summary>
        internal DnsLeakProtection DnsLeakProtection { get; set; }

        public string Name => string.Join(", ", GetAdapterNames());

        public string[] GetAdapterNames()
        {
            lock (adapters)
                return adapters.Select(a => a.Name).ToArray();
        }

        public string[] GetAdapterAddresses()
        {
            lock (adapters)
                return adapters.SelectMany(a => a.UnicastAddresses()).Select(a => a.Address.ToString()).ToArray();
        }

        /// <summary>
        /// With avoidDnsLeak, the other adapters take the session adapter's DNS servers in the background until
        /// ended says the session is over; turning it off gives them their own servers back.
        /// </summary>
        public void ProtectDns(bool avoidDnsLeak, Func<bool> ended)
        {
            bool wasProtected = dnsProtected;
            dnsProtected = avoidDnsLeak;
            var protection = DnsLeakProtection;
            if (protection == null)
                return;
            if (avoidDnsLeak)
                Task.Run(() => Try.Catch(() => protection.Protect(ended ?? (() => false), null, false, null)));
            else if (wasProtected)
                Try.Catch(protection.Unprotect);
        }

        /// <summary>Forgets the session's adapters and its DNS request.</summary>
        public void Clear()
        {
            lock (adapters)
                adapters.Clear();
            ProtectDns(false, null);
        }
    }
}
