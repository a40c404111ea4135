using System;
using System.Collections.Generic;
using System.Linq;
using NetworkAdapter = global::NetworkAdapters.NetworkAdapter;

namespace Calmedor.VpnLib.Settings
{
    /// <summary>
    /// The adapters a VPN session brought up, in the order the protocol registered them; the first is the
    /// session's own adapter. It also keeps the session's request for DNS leak protection.
    /// </summary>
    public class NetworkAdapters
    {
        private readonly List<NetworkAdapter> adapters = new List<NetworkAdapter>();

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

        /// <summary>Whether DNS queries must stay inside the tunnel, and the check that ends that wish.</summary>
        public bool AvoidDnsLeak { get; private set; }

        public Func<bool> DnsProtectionEnded { get; private set; }

        public void ProtectDns(bool avoidDnsLeak, Func<bool> ended)
        {
            AvoidDnsLeak = avoidDnsLeak;
            DnsProtectionEnded = ended;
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
