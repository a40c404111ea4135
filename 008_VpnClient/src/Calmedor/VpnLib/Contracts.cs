using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Settings;
using Calmedor.VpnLib.Vpn.SoftEtherVpn;
using Calmedor.VpnLib.Vpn.Wireguard;

namespace Calmedor.VpnLib
{
    /// <summary>The adapter that reaches the internet outside the VPN, as the service's network tools use it.</summary>
    public interface IPublicNetworkAdapter
    {
        string MacAddress { get; }

        void FlushArpCache();
    }
}

namespace AdapterInfo
{
    /// <summary>A network adapter the engine registers for a VPN session.</summary>
    internal interface INetworkAdapterInfo
    {
        string Name { get; }

        string AdapterGuid();

        uint GetInterfaceIndex();

        ICollection<UnicastIPAddressInformation> UnicastAddresses();
    }
}

namespace Timing
{
    /// <summary>Two growing counters a traffic monitor samples: bytes in and bytes out.</summary>
    internal interface ITimestampSource
    {
        long GetStartTicks();

        long GetEndTicks();
    }
}

namespace NetworkAdapters
{
    internal enum IpVersion
    {
        IPv4,
        IPv6
    }
}

namespace Protocols
{
    /// <summary>What the bundled binding tool is asked to do for an adapter.</summary>
    internal enum LogSeverity
    {
        None,
        Info,
        UDP,
        TCP
    }

}

namespace Tunneling
{
    /// <summary>The protocol components the binding tool handles, one run each.</summary>
    [Flags]
    internal enum LogCategory
    {
        Detect = 1,
        UDP = 2,
        TCP = 4,
        UDPv6 = 8,
        TCPv6 = 16,
        Fallback = 32,
        Ipv6 = 64,
        SoftEther = 128,
        OpenVpn = 256,
        All = 511
    }
}

namespace VpnContext
{
    /// <summary>What a protocol's session reads from the connection that runs it.</summary>
    internal interface IVpnEnvironment
    {
        IPAddress RemoteAddress { get; }

        HideFirewall HideFirewall { get; }

        Calmedor.VpnLib.Settings.NetworkAdapters NetworkAdapters { get; }

        SoftEtherVpnUpdater SoftEtherVpnUpdater { get; }

        VpnServerApi VpnApi { get; }
    }
}

namespace Calmedor.VpnLib.Vpn.Ras
{
    /// <summary>Which pre-shared key a phonebook entry authenticates with; None uses no key.</summary>
    internal enum AuthenticationMode
    {
        None,
        Client,
        Server,
        DemandDial
    }
}

namespace IpRouting
{
    partial class RouteTable
    {
        /// <summary>How AddRouteEntry ended.</summary>
        public enum RouteResult
        {
            Created,
            AlreadyExists,
            TableReadFailed,
            TableEmpty,
            GatewayNotFound,
            CreateFailed
        }
    }
}
