/*
 * Lists the VPN protocols as a serializable enum, with alias names that share the same values. The
 * extension method reports which of them count as RAS protocols.
 */
using System;

namespace Calmedor.ComLib
{
    public enum VpnProtocol
    {
        /// <summary>
        /// With Auto at -1, the members after it count up from 0: Ikev2 0, Pptp 1, L2tp 2, Sstp 3,
        /// OpenVpn 4, SoftEtherVpn 5, WireGuard 6.
        /// </summary>
        Auto = -1,
        Ikev2,

        [Obsolete("Don't use it directly. Stayed for backward compatibility.")]
        Pptp,

        L2tp,
        Sstp,
        OpenVpn,
        SoftEtherVpn,
        WireGuard,

        // Names that other versions of the code use for the same protocols.
        Automatic = Auto,
        Undefined = Auto,
        Unknown = Auto,
        Null = Auto,
        None = Auto,
        IKEv2 = Ikev2,
        L2TP = L2tp,
        SSTP = Sstp,
        OpenVPN = OpenVpn,
        OpenVPN_TCP = OpenVpn,
        SoftEther = SoftEtherVpn,
        SoftEtherVPN = SoftEtherVpn,
        WireGuardDll = WireGuard,
        WIREGUARD_UDP = WireGuard,
        IPsec = WireGuard,
    }

    public static class VpnProtocolExtensions
    {
        /// <summary>
        /// Aliases share values, so IKEv2, L2TP and SSTP also return true. Pptp, Auto and every
        /// other member return false.
        /// </summary>
        public static bool IsRasProtocol(this VpnProtocol protocol)
        {
            switch (protocol)
            {
                case VpnProtocol.Ikev2:
                case VpnProtocol.L2tp:
                case VpnProtocol.Sstp:
                    return true;
            }

            return false;
        }
    }
}
