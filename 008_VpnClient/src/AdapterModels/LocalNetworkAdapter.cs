/*
 * Supplies an adapter object for the adapter-info, public-adapter and timestamp interfaces that
 * reports a disconnected state with no addresses. Every query returns a fixed empty, zero, null or
 * Unknown value, and the priority, cache and refresh calls do nothing. Its only state is an
 * identifier and an address list, both set once in the constructor.
 */
namespace AdapterModels
{
    using System;
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using AdapterInfo;
    using Calmedor.ComLib;
    using Calmedor.VpnLib;
    using Mpp1q8qjorZeZAMN2UJ;
    using Resources;
    using Timing;

    internal class LocalNetworkAdapter : INetworkAdapterInfo, IPublicNetworkAdapter, ITimestampSource
    {
        private readonly string id;
        private readonly ICollection<UnicastIPAddressInformation> adapterIpAddressInformation;

        public LocalNetworkAdapter()
        {
            Guid guid = Guid.Empty;
            // The id is Guid.Empty formatted with a resource format string, so AdapterGuid returns
            // the same text for every instance.
            this.id = guid.ToString(StringResources.GetString(2508));
            // Nothing is ever added to this list, so UnicastAddresses always hands back this same
            // empty, non-null collection.
            this.adapterIpAddressInformation
                = new List<UnicastIPAddressInformation>();
        }

        public string Name => StringResources.GetString(2490);

        /// <summary>
        /// A new empty group object is built on each call, so callers never share or mutate a
        /// common instance.
        /// </summary>
        public IpAddressGroups GetConnectionStatus()
        {
            return new IpAddressGroups();
        }

        public WifiInfo GetWifiInfo() => null;

        public NetworkInterfaceType InterfaceKind()
            => NetworkInterfaceType.Unknown;

        public bool IsConnected() => false;

        public void SetPriority(int c)
        {
        }

        public void FlushArpCache()
        {
        }

        public void Refresh()
        {
        }

        public uint GetInterfaceIndex() => 0u;

        public string AdapterGuid() => this.id;

        public ICollection<UnicastIPAddressInformation>
            UnicastAddresses()
            => this.adapterIpAddressInformation;

        public string MacAddress => null;

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Both ticks are zero, so any duration computed from start and end is zero.
        /// </summary>
        public long GetStartTicks() => 0;

        public long GetEndTicks() => 0;
    }
}
