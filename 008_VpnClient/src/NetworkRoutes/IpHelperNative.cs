/*
 * Declares Windows IP Helper, DNS and kernel32 functions together with managed copies of the
 * native rows they read and write, so route-table code can list, add and delete IPv4 routes, look
 * up an interface's metric, and flush the ARP and DNS caches. The Iphlpapi functions return 0 on
 * success and a Win32 error code otherwise, so callers check the returned value rather than
 * catching exceptions.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Net;
using System.Management;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Dynamic;
using System.ServiceProcess;
using DotRas;
using System.Xml.Serialization;

namespace NetworkRoutes
{
    static class IpHelperNative
    {
		[DllImport("Iphlpapi.dll")]
		public static extern int GetBestInterface(uint p0, out int p1);

		[DllImport("Iphlpapi.dll")]
		public static extern uint FlushIpNetTable(uint p0);

		[DllImport("dnsapi.dll")]
		public static extern uint DnsFlushResolverCache();

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool Wow64EnableWow64FsRedirection(bool p0);

		[DllImport("Iphlpapi.dll")]
		public static extern uint GetIpForwardTable(IntPtr p0, ref int p1, bool p2);

		[DllImport("Iphlpapi.dll")]
		public static extern uint GetIpInterfaceEntry(ref IpInterfaceRow p0);

		[DllImport("Iphlpapi.dll")]
		public static extern uint CreateIpForwardEntry(ref IpForwardRow p0);

		[DllImport("Iphlpapi.dll")]
		public static extern uint DeleteIpForwardEntry(ref IpForwardRow p0);
        /// <summary>
        /// Fields follow the native forward-row order, since a C# struct is laid out sequentially
        /// by default. The JSON names keep the native field names when rows are serialized.
        /// </summary>
        public struct IpForwardRow
        {
            [JsonProperty("dwForwardDest")]
            public uint ForwardDest;

            [JsonProperty("dwForwardMask")]
            public uint ForwardMask;

            [JsonProperty("dwForwardPolicy")]
            public int ForwardPolicy;

            [JsonProperty("dwForwardNextHop")]
            public uint ForwardNextHop;

            [JsonProperty("dwForwardIfIndex")]
            public int ForwardIfIndex;

            [JsonProperty("dwForwardType")]
            public int ForwardType;

            [JsonProperty("dwForwardProto")]
            public int ForwardProto;

            [JsonProperty("dwForwardAge")]
            public int ForwardAge;

            [JsonProperty("dwForwardNextHopAS")]
            public int ForwardNextHopAs;

            [JsonProperty("dwForwardMetric1")]
            public int ForwardMetric1;

            [JsonProperty("dwForwardMetric2")]
            public int ForwardMetric2;

            [JsonProperty("dwForwardMetric3")]
            public int ForwardMetric3;

            [JsonProperty("dwForwardMetric4")]
            public int ForwardMetric4;

            [JsonProperty("dwForwardMetric5")]
            public int ForwardMetric5;

            public override string ToString()
            {
                // Addresses are kept in network byte order, so on a little-endian machine
                // 0x0100007F prints as 127.0.0.1.
                return string.Format("Destination: {0}\tMask: {1}\tNextHop: {2}\tIfIndex: {3}\tMetric1: {4}",
                    new IPAddress(ForwardDest), new IPAddress(ForwardMask), new IPAddress(ForwardNextHop), ForwardIfIndex, ForwardMetric1);
            }
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct IpInterfaceRow
        {
            public uint Family;
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            public uint MaxReassemblySize;
            public ulong InterfaceIdentifier;
            public uint MinRouterAdvertisementInterval;
            public uint MaxRouterAdvertisementInterval;
            public byte AdvertisingEnabled;
            public byte ForwardingEnabled;
            public byte WeakHostSendEnabled;
            public byte WeakHostReceiveEnabled;
            public byte UseAutomaticMetric;
            public byte UseNeighborUnreachabilityDetection;
            public byte ManagedAddressConfigurationSupported;
            public byte OtherStatefulConfigurationSupported;
            public byte AdvertiseDefaultRoute;
            public uint RouterDiscoveryBehavior;
            public uint DadTransmits;
            public uint BaseReachableTime;
            public uint RetransmitTime;
            public uint PathMtuDiscoveryTimeout;
            public uint LinkLocalAddressBehavior;
            public uint LinkLocalAddressTimeout;
            /// <summary>
            /// The native row has a fixed array of sixteen zone indices inline, so the size must
            /// match exactly or every later field is read at the wrong offset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public uint[] ZoneIndices;
            public uint SitePrefixLength;
            /// <summary>
            /// This is the interface metric. Windows adds it to a route's own metric when it
            /// chooses between routes.
            /// </summary>
            public uint Metric;
            public uint NlMtu;
            public byte IsConnected;
            public byte SupportsWakeUpPatterns;
            public byte SupportsNeighborDiscovery;
            public byte SupportsRouterDiscovery;
            public uint ReachableTime;
            public byte TransmitOffload;
            public byte ReceiveOffload;
            public byte DisableDefaultRoutes;
        }
    }
}
