/*
 * Provides helpers for the firewall: tests that sort unicast interface addresses by family, path
 * shortening with a fixed limit, and a factory that builds a HideFirewall from the shared service
 * configuration. AddressFilters has one shared instance and static function fields whose
 * signatures match its methods. AddressMatcher picks out one forwarding table row by destination,
 * mask and the interface index held in AdapterInfo.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Calmedor.VpnLib
{
    public partial class HideFirewall
    {
        [Serializable]
        private sealed class AddressFilters
        {
            public static readonly AddressFilters Instance = new AddressFilters();
            public static Func<bool> FalsePredicate;
            public static Func<UnicastIPAddressInformation, bool> IsIPv4Interface;
            public static Func<UnicastIPAddressInformation, bool> IsIPv6Usable;
            public static Func<string, string> MaxPathTrimmer;
            public static Func<string, string> MaxPathTruncator;
            public static Func<UnicastIPAddressInformation, bool> HasValidAddress;

            /// <summary>
            /// Returns false whatever state exists, which fits the FalsePredicate signature.
            /// </summary>
            internal bool NeverMatches()
            {
                return false;
            }

            internal bool IsIPv4(System.Net.NetworkInformation.UnicastIPAddressInformation address)
            {
                return address.Address.AddressFamily == AddressFamily.InterNetwork;
            }

            /// <summary>
            /// True only for an IPv6 address that is not link-local: fe80::1 gives false,
            /// 2001:db8::1 gives true, and any IPv4 address gives false.
            /// </summary>
            internal bool IsGlobalIPv6(System.Net.NetworkInformation.UnicastIPAddressInformation address)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    return false == address.Address.IsIPv6LinkLocal;
                }

                return false;
            }

            /// <summary>
            /// Both path methods pass the same limit of 260 to ShortenPath, so they return the same
            /// string for a given path.
            /// </summary>
            internal string TruncatePath(string path)
            {
                return ShortenPath(path, 260);
            }

            internal string TruncateLongPath(string path)
            {
                return ShortenPath(path, 260);
            }

            internal bool HasIPv4Address(System.Net.NetworkInformation.UnicastIPAddressInformation address)
            {
                return address.Address.AddressFamily == AddressFamily.InterNetwork;
            }

            /// <summary>
            /// Reads the configuration once, so the object and its DnsLeakProtection value come
            /// from the same read.
            /// </summary>
            internal HideFirewall CreateService()
            {
                Settings.Configuration configuration = ServiceContext.Instance.Configuration;
                return new HideFirewall(configuration, configuration.DnsLeakProtection);
            }
        }

        private sealed class AdapterInfo
        {
            public int Id;
        }

        private sealed class AddressMatcher
        {
            /// <summary>
            /// Compared as raw numbers with the route row fields, with no byte-order conversion.
            /// </summary>
            public uint Destination;
            public uint Mask;
            public AdapterInfo Interface;

            /// <summary>
            /// All three must be equal. Interface must be set, though it is read only once the
            /// destination and the mask match.
            /// </summary>
            internal bool Matches(NetworkRoutes.IpHelperNative.IpForwardRow entry)
            {
                return entry.ForwardDest == Destination
                    && entry.ForwardMask == Mask
                    && entry.ForwardIfIndex == Interface.Id;
            }
        }
    }
}
