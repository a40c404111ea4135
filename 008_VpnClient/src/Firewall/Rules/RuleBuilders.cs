/*
 * Builds filter rules (NF_RULE_EX) and binding rules (NF_BINDING_RULE) for the nfapinet filtering
 * library: process and address allow or drop rules, DNS port-53 rules, TCP redirect rules aimed at
 * a local proxy process, port-forwarding sets, interface rules and local-address binding rules.
 * Every builder is a static member of a nested class, so the only shared state is the readonly
 * template fields, and each method call creates new rule objects. Ports are converted from host to
 * network byte order before they are stored, and RedirectRuleBuilder marshals socket-address
 * structs to bytes for redirect targets and decodes such bytes back to text in FormatEndpoint. No
 * method here hands a rule to the driver; the rules are only returned to the caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Calmedor.VpnLib;
using Calmedor.VpnLib.NetFilter;
using nfapinet;

namespace Firewall.Rules
{
    /// <summary>
    /// The nested builder classes expose only static members, so none is instantiated and calls are
    /// independent of each other.
    /// </summary>
    internal static class RuleBuilders
    {
        /// <summary>
        /// Allow-side builders plus outbound templates; the Build methods set only the fields they
        /// mention, and every other rule field keeps its default value.
        /// </summary>
        internal abstract class CoreRuleBuilder
        {
            #region ProcessRuleTemplate
            /// <summary>
            /// The port is stored in network byte order: 53 is 0x0035, which on a little-endian
            /// host becomes 0x3500, so the ushort field holds 13568. The field values match
            /// UdpDnsRuleBuilder.UdpDnsRule exactly.
            /// </summary>
            internal static readonly NF_RULE_EX ProcessRuleTemplate = new NF_RULE_EX()
            {
                // UDP
                protocol = 17,

                // Outbound
                direction = (byte)NF_DIRECTION.NF_D_OUT,

                // Filter
                filteringFlag = (uint)2,

                // Port
                remotePort = (ushort)IPAddress.HostToNetworkOrder((short)53)
            };
            #endregion ProcessRuleTemplate

            #region AddressRuleTemplate
            /// <summary>
            /// This is the same as ProcessRuleTemplate but without a remote port, so it names
            /// outbound UDP with filtering flag 2 and no port condition.
            /// </summary>
            internal static readonly NF_RULE_EX AddressRuleTemplate = new NF_RULE_EX()
            {
                // UDP
                protocol = 17,

                // Outbound
                direction = (byte)NF_DIRECTION.NF_D_OUT,

                // Filter
                filteringFlag = (uint)2,
            };
            #endregion AddressRuleTemplate

            #region DnsRuleTemplate
            /// <summary>
            /// The flag value 0x0400 is the one the redirect rules in BuildRedirectRules use. No
            /// port, address or family is set here.
            /// </summary>
            internal static readonly NF_RULE_EX DnsRuleTemplate = new NF_RULE_EX()
            {
                // TCP
                protocol = 6,

                // Outbound
                direction = (byte)NF_DIRECTION.NF_D_OUT,

                // Redirect
                filteringFlag = (uint)(0x0400),
            };
            #endregion DnsRuleTemplate

            /// <summary>
            /// processName is passed through HideFirewall.ShortenPath with 260, the Windows MAX_PATH length,
            /// before it is stored on the rule.
            /// </summary>
            internal static NF_RULE_EX BuildProcessRule(object processName)
            {
                // Only the flag and process name are filled in; protocol, direction, ports and
                // addresses stay at their defaults.
                NF_RULE_EX rule = new NF_RULE_EX();
                rule.filteringFlag = (uint)0; // Allow rule.
                rule.processName = HideFirewall.ShortenPath(processName, 260);

                return rule;
            }

            // Creates filtering rule from ip address and optionally ip mask
            internal static NF_RULE_EX BuildAddressRule(object ip, IPAddress mask = null)
            {
                // ip must be an IPAddress at runtime. Any other type throws InvalidCastException,
                // and null throws NullReferenceException when AddressFamily is read.
                NF_RULE_EX rule = new NF_RULE_EX();
                rule.filteringFlag = (uint)0; // Allow rule.
                rule.ip_family = (ushort)((IPAddress)ip).AddressFamily;
                rule.remoteIpAddress = ((IPAddress)ip).GetAddressBytes();
                // When mask is omitted, the mask field is left null rather than filled with a
                // default mask.
                rule.remoteIpAddressMask = mask != null ? mask.GetAddressBytes() : null;

                return rule;
            }

            // Create dns rule to  specified ip:port
            internal static NF_RULE_EX BuildDnsRule(object ip)
            {
                // Unlike DnsRuleTemplate, this sets neither protocol nor direction; only port 53
                // (network order), the address and its family. The casts on ip throw in the same
                // cases as BuildAddressRule.
                NF_RULE_EX rule = new NF_RULE_EX();
                rule.filteringFlag = (uint)0; // Allow rule.
                rule.remotePort = (ushort)IPAddress.HostToNetworkOrder((short)53);
                rule.remoteIpAddress = ((IPAddress)ip).GetAddressBytes();
                rule.ip_family = (ushort)((IPAddress)ip).AddressFamily;
                

                return rule;
            }
        }
        
        /// <summary>
        /// Drop-side (flag 1) counterparts of the CoreRuleBuilder rules.
        /// </summary>
        internal abstract class ProcessRuleBuilder
        {
            #region DenyProcessRule
            /// <summary>
            /// Drops TCP to remote port 53. Direction and process name are left unset.
            /// </summary>
            internal static readonly NF_RULE_EX DenyProcessRule = new NF_RULE_EX()
            {
                // TCP
                protocol = 6,

                // Drop
                filteringFlag = (uint)1, 

                // DNS port
                remotePort = (ushort)IPAddress.HostToNetworkOrder((short)53),
            };
            #endregion DenyProcessRule

            #region BuildPortRules
            // Denies all dns requests to any port
            internal static NF_RULE_EX[] BuildPortRules()
            {
                // Returns a new two-element array on each call, one drop rule for IPv4 and one for
                // IPv6, both on remote port 53. Protocol and direction stay at their defaults.
                return new NF_RULE_EX[] 
                {
                    new NF_RULE_EX()
                    {
                        filteringFlag = (uint)1, // Drop
                        remotePort = (ushort)IPAddress.HostToNetworkOrder((short)53),
                        ip_family = (ushort)AddressFamily.InterNetwork,
                    },

                    new NF_RULE_EX()
                    {
                        filteringFlag = (uint)1, // Drop
                        remotePort = (ushort)IPAddress.HostToNetworkOrder((short)53),
                        ip_family = (ushort)AddressFamily.InterNetworkV6,
                    }
                };
            }
            #endregion BuildPortRules

            #region BuildProcessFilter
            internal static NF_RULE_EX BuildProcessFilter(object processName)
            {
                // Mirrors CoreRuleBuilder.BuildProcessRule, including the ShortenPath call with
                // 260; the only difference is flag 1 instead of 0.
                NF_RULE_EX rule = new NF_RULE_EX();
                rule.filteringFlag = (uint)1; // Drop
                rule.processName = HideFirewall.ShortenPath(processName, 260);

                return rule;
            }
            #endregion BuildProcessFilter
        }

        /// <summary>
        /// Holds a single template whose values match CoreRuleBuilder.ProcessRuleTemplate.
        /// </summary>
        internal abstract class UdpDnsRuleBuilder
        {
            #region DNS Intercept only UDP  - POST Vista
            internal static readonly NF_RULE_EX UdpDnsRule = new NF_RULE_EX()
            {
                // UDP
                protocol = 17,

                // Outbound
                direction = (byte)NF_DIRECTION.NF_D_OUT,

                // Filter
                filteringFlag = (uint)2,

                // DNS port
                remotePort = (ushort)IPAddress.HostToNetworkOrder((short)53),
            };
            #endregion Intercept only UDP  - POST Vista
        }

        /// <summary>
        /// Builds the redirect rule set for a local proxy, and converts between socket-address
        /// structs and the raw bytes stored in redirectTo.
        /// </summary>
        internal abstract class RedirectRuleBuilder
        {
            #region BuildRedirectRules
            /// <summary>
            /// localAddress must be an IPAddress or the casts throw. processId is stored as a uint
            /// in the two redirect rules, and localPort becomes the redirect target port.
            /// </summary>
            internal static NF_RULE_EX[] BuildRedirectRules(Int32 processId, object localAddress, Int32 localPort)
            {
                // The three addresses are parsed again on every call. fromAddress appears only in
                // an allow rule and is never used as a redirect target.
                IPAddress toAddress = IPAddress.Parse("203.0.113.10"), 
                    toAddressIPV6 = IPAddress.Parse("2001:db8::10"),
                    fromAddress = IPAddress.Parse("203.0.113.11");

                // The first four entries allow traffic to localAddress, fromAddress and both
                // target addresses. The last two redirect outbound TCP of each family to the
                // matching target address on localPort; for example, 8080 (0x1F90) is stored in
                // network order in the SockAddrIn or SockAddrIn6 Port field.
                NF_RULE_EX[] rules = new NF_RULE_EX[6]
                {
                    new NF_RULE_EX()
                    {
                        filteringFlag = (uint)0, // Allow
                        ip_family = (ushort)((IPAddress)localAddress).AddressFamily,
                        remoteIpAddress = ((IPAddress)localAddress).GetAddressBytes()
                    },

                    new NF_RULE_EX()
                    {
                        filteringFlag = (uint)0, // Allow
                        ip_family = (ushort)fromAddress.AddressFamily,
                        remoteIpAddress = fromAddress.GetAddressBytes()
                    },


                    //ipv6
                    new NF_RULE_EX()
                    {
                        filteringFlag = (uint)0, // Allow
                        ip_family = (ushort)toAddressIPV6.AddressFamily,
                        remoteIpAddress = toAddressIPV6.GetAddressBytes()
                    },

                    new NF_RULE_EX()
                    {
                        filteringFlag = (uint)0, // Allow
                        ip_family = (ushort)toAddress.AddressFamily,
                        remoteIpAddress = toAddress.GetAddressBytes()
                    },

                    new NF_RULE_EX()
                    {
                        protocol = 6,
                        ip_family = (ushort)toAddressIPV6.AddressFamily,
                        direction = (byte)NF_DIRECTION.NF_D_OUT,
                        filteringFlag = (uint)(0x0400), // Redirect
                        redirectTo = CreateByteObject(new SockAddrIn6
                        {
                            Family = (short)toAddressIPV6.AddressFamily,
                            Port = (ushort)IPAddress.HostToNetworkOrder((short)localPort),
                            Address = toAddressIPV6.GetAddressBytes()
                        }),
                        localProxyProcessId = (uint)processId
                    },

                    new NF_RULE_EX()
                    {
                        protocol = 6,
                        ip_family = (ushort)toAddress.AddressFamily,
                        direction = (byte)NF_DIRECTION.NF_D_OUT,
                        filteringFlag = (uint)(0x0400), // Redirect
                        redirectTo = CreateByteObject(new SockAddrIn
                        {
                            Family = (short)toAddress.AddressFamily,
                            Port = (ushort)IPAddress.HostToNetworkOrder((short)localPort),
                            Address = toAddress.GetAddressBytes()
                        }),
                        localProxyProcessId = (uint)processId
                    },
                };

                // Every call returns a fresh six-element array, with the IPv6 redirect at index 4
                // and the IPv4 redirect at index 5.
                return rules;
            }

            // Returns net formatted ip/port string
            public static String FormatEndpoint(object remoteAddress, Int32 family)
            {
                // Each family branch has its own try block, so a failed cast, a null array or a
                // marshalling exception falls through to the "unknown" result instead of escaping
                // to the caller.
                try
                {
                    // The port is converted back to host order. For example, stored bytes
                    // 0x1F,0x90 give 8080, which for an IPv6 address formats as "[address]:8080".
                    if (family == (int)AddressFamily.InterNetworkV6)
                    {
                        SockAddrIn6 po;
                        po = Deserialize<SockAddrIn6>((byte[])remoteAddress);
                        IPAddress ipv6Address = new IPAddress(po.Address);
                        // The address bytes come from a 16-byte marshalled field, and this check
                        // requires the parsed family to match the family that was requested.
                        if ((int)ipv6Address.AddressFamily == family)
                            return String.Format("[{0}]:{1}", ipv6Address, (ushort)IPAddress.NetworkToHostOrder((short)po.Port));
                    }
                }
                catch { }

                try
                {
                    // This branch formats as "address:port" without brackets. Any family other
                    // than the two handled here skips both branches.
                    if(family == (int)AddressFamily.InterNetwork)
                    { 
                        SockAddrIn po;
                        po = Deserialize<SockAddrIn>((byte[])remoteAddress);
                        IPAddress ipv4Address = new IPAddress(po.Address);
                        if ((int)ipv4Address.AddressFamily == family)
                            return String.Format("{0}:{1}", ipv4Address, (ushort)IPAddress.NetworkToHostOrder((short)po.Port));
                    }
                }
                catch { }

                // Returned for an unsupported family, for input that is not a byte array, and for
                // input that fails to deserialize.
                return "unknown";
            }

            /// <summary>
            /// Marshals a SockAddrIn or SockAddrIn6 into bytes through a temporary unmanaged buffer
            /// that is freed before returning.
            /// </summary>
            private static byte[] CreateByteObject(object obj)
            {
                int size = Marshal.SizeOf(obj);
                IntPtr ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(obj, ptr, true);
                // The array is always 28 bytes, the size of SockAddrIn6. A SockAddrIn marshals to
                // 16 bytes, so the last 12 bytes stay zero.
                byte[] bytes = new byte[28];
                Marshal.Copy(ptr, bytes, 0, size);
                Marshal.FreeHGlobal(ptr);

                return bytes;
            }

            // Process received byte object
            private static T Deserialize<T>(byte[] array)
            {
                // Copies the bytes into unmanaged memory, reads them back as T, and frees the
                // buffer after PtrToStructure returns.
                IntPtr pnt = Marshal.AllocHGlobal(array.Length);
                Marshal.Copy(array, 0, pnt, array.Length);
                object result = Marshal.PtrToStructure(pnt, typeof(T));
                Marshal.FreeHGlobal(pnt);
                return (T)result;
            }
            #endregion BuildRedirectRules

            #region SockAddrIn6
            /// <summary>
            /// Sequential layout of 2+2+4+16+4 = 28 bytes, which matches the Windows sockaddr_in6
            /// layout.
            /// </summary>
            private struct SockAddrIn6
            {
                public short Family;
                /// <summary>
                /// Port is kept in network byte order; callers convert it with HostToNetworkOrder
                /// or NetworkToHostOrder.
                /// </summary>
                public ushort Port;

                public UInt32 FlowInfo;    // may be zero

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
                public byte[] Address;

                public UInt32 ScopeId;    // may be zero
            }
            #endregion SockAddrIn6

            #region SockAddrIn
            /// <summary>
            /// Sequential layout of 2+2+4+8 = 16 bytes, which matches sockaddr_in.
            /// </summary>
            private struct SockAddrIn
            {
                public short Family;
                public ushort Port;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
                public byte[] Address;

                /// <summary>
                /// Eight trailing bytes bring the struct up to the 16-byte sockaddr_in size.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
                public byte[] Padding;
            }
            #endregion SockAddrIn
        }

        /// <summary>
        /// Builds port-forwarding rules with filtering flag 0x8000 that remap a port pair to
        /// another pair for a given IP address.
        /// </summary>
        internal abstract class PortRuleBuilder
        {
            #region HForwardingRule && CreateRule && BuildRuleSet
            // Creates NF_RULE_EX
            private static NF_RULE_EX HForwardingRule(NF_DIRECTION direction, ushort localPort, ushort remotePort, ushort toLocalPort, ushort toRemotePort, object ip)
            {
                // Each of the four ports is converted to network order separately. For example,
                // 500 (0x01F4) becomes 0xF401 (62465) on a little-endian host.
                NF_RULE_EX r_ex = new NF_RULE_EX();

                // set ip family
                r_ex.ip_family = (ushort)((IPAddress)ip).AddressFamily;
                               
                // filtering flag
                r_ex.filteringFlag = (uint)0x8000;

                // Direction
                r_ex.direction = (byte)direction;

                // Network ports in network byte order
                r_ex.localPort = (ushort)IPAddress.HostToNetworkOrder((short)localPort);
                r_ex.remotePort = (ushort)IPAddress.HostToNetworkOrder((short)remotePort);

                // Redirection ports
                r_ex.toLocalPort = (ushort)IPAddress.HostToNetworkOrder((short)toLocalPort); ;
                r_ex.toRemotePort = (ushort)IPAddress.HostToNetworkOrder((short)toRemotePort);

                // Ip address ( where we redirect )
                r_ex.remoteIpAddress = ((IPAddress)ip).GetAddressBytes();

                return r_ex;
            }

            /// <summary>
            /// Passes its arguments through unchanged to HForwardingRule, which is private.
            /// </summary>
            internal static NF_RULE_EX CreateRule(NF_DIRECTION direction, ushort localPort, ushort remotePort, ushort toLocalPort, ushort toRemotePort, object ip)
            {
                return HForwardingRule(direction, localPort, remotePort, toLocalPort, toRemotePort, ip);
            }

            /// <summary>
            /// parent must be a Calmedor.VpnLib.HideFirewall.AdapterHandle or the casts throw
            /// InvalidCastException. The set has four rules, an incoming and an outgoing rule for
            /// each of ports 500 and 4500.
            /// </summary>
            internal static NF_RULE_EX[] BuildRuleSet(object ip, object parent)
            {
                // Each incoming rule maps the adapter's port pair to the fixed port (500 or 4500),
                // and the matching outgoing rule maps that fixed port back to the same pair in the
                // same argument order. The min getters serve port 500 and the max getters serve
                // port 4500; the array always holds these four rules in this order.
                return new NF_RULE_EX[] {
                        //port 500 forward incoming
                        CreateRule(NF_DIRECTION.NF_D_IN, ((HideFirewall.AdapterHandle)parent).GetRemotePortMin(), ((HideFirewall.AdapterHandle)parent).GetLocalPortMin(), 500, 500, ip),
                        
                        //port 500 forward outcoming
                        CreateRule(NF_DIRECTION.NF_D_OUT, 500, 500, ((HideFirewall.AdapterHandle)parent).GetRemotePortMin(), ((HideFirewall.AdapterHandle)parent).GetLocalPortMin(), ip), 
                        
                        //port 4500 forward incoming
                        CreateRule(NF_DIRECTION.NF_D_IN,  ((HideFirewall.AdapterHandle)parent).GetRemotePortMax(), ((HideFirewall.AdapterHandle)parent).GetLocalPortMax(), 4500, 4500, ip),
                        
                        //port 4500 forward outcoming
                        CreateRule(NF_DIRECTION.NF_D_OUT, 4500, 4500, ((HideFirewall.AdapterHandle)parent).GetRemotePortMax(), ((HideFirewall.AdapterHandle)parent).GetLocalPortMax(), ip)
                };
            }
            #endregion HForwardingRule && CreateRule && BuildRuleSet

            #region InterfaceRuleBuilder
            /// <summary>
            /// Nested inside PortRuleBuilder, so callers reach it as
            /// PortRuleBuilder.InterfaceRuleBuilder.
            /// </summary>
            internal abstract class InterfaceRuleBuilder
            {
                /// <summary>
                /// Uses the same flag combination as BuildInterfaceFamilyRule, but with no
                /// interface index and no family set.
                /// </summary>
                internal static readonly NF_RULE_EX InterfaceRuleTemplate = new NF_RULE_EX
                {
                    // binding rule
                    filteringFlag = (uint)(0x100 | 0x080 | 0x001),
                };
                
                // Returns rule for binding ip / family
                internal static NF_RULE_EX BuildInterfaceFamilyRule(UInt32 index, AddressFamily family)
                {
                    NF_RULE_EX rule = new NF_RULE_EX();

                    // binding rule
                    rule.filteringFlag = (uint)(0x100 | 0x080 | 0x001);

                    // The index is cast from UInt32 to int, so values above int.MaxValue wrap to
                    // negative numbers.
                    rule.interfaceId = (int)index;
                    rule.ip_family = (ushort)family;
                    

                    return rule;
                }
            }
            #endregion InterfaceRuleBuilder

            #region AddressRuleBuilder
            /// <summary>
            /// Builds the same binding flag combination as InterfaceRuleBuilder but without the
            /// 0x001 bit.
            /// </summary>
            internal abstract class AddressRuleBuilder
            {
                /// <summary>
                /// LocalRuleTemplate and ProxyRuleTemplate differ only in ip_family; both carry
                /// four-byte zero address and mask arrays.
                /// </summary>
                internal static readonly NF_RULE_EX LocalRuleTemplate = new NF_RULE_EX
                {
                    // binding rule
                    filteringFlag = (uint)(0x100 | 0x080),

                    ip_family = (ushort)AddressFamily.InterNetwork,
                    remoteIpAddress = new byte[] {0, 0, 0, 0 },
                    remoteIpAddressMask = new byte[] { 0, 0, 0, 0 }
                };

                internal static readonly NF_RULE_EX ProxyRuleTemplate = new NF_RULE_EX
                {
                    // binding rule
                    filteringFlag = (uint)(0x100 | 0x080),

                    ip_family = (ushort)AddressFamily.InterNetworkV6,
                    remoteIpAddress = new byte[] { 0, 0, 0, 0 },
                    remoteIpAddressMask = new byte[] { 0, 0, 0, 0 }
                };

                // Returns rule for binding ip / family
                internal static NF_RULE_EX BuildSubnetRule(object ip, IPAddress mask = null)
                {
                    // Matches CoreRuleBuilder.BuildAddressRule, including the null-mask handling
                    // and the cast behaviour on ip, except that it uses the 0x100|0x080 flag
                    // instead of allow.
                    NF_RULE_EX rule = new NF_RULE_EX();

                    // binding rule
                    rule.filteringFlag = (uint)(0x100 | 0x080);

                    rule.ip_family = (ushort)((IPAddress)ip).AddressFamily;
                    rule.remoteIpAddress = ((IPAddress)ip).GetAddressBytes();
                    rule.remoteIpAddressMask = mask != null ? mask.GetAddressBytes() : null;

                    return rule;
                }
                
                // Returns rule for binding ip / family
                internal static NF_RULE_EX BuildInterfaceRule(UInt32 index)
                {
                    // Sets only the flag and interface index, with no family. The index wraps on
                    // the int cast just as it does in BuildInterfaceFamilyRule.
                    NF_RULE_EX rule = new NF_RULE_EX();

                    // binding rule
                    rule.filteringFlag = (uint)(0x100 | 0x080);

                    rule.interfaceId = (int)index;

                    return rule;
                }
            }
            #endregion AddressRuleBuilder
        }

        /// <summary>
        /// Produces NF_BINDING_RULE values rather than NF_RULE_EX. Unlike the process rules,
        /// processName is stored as given, without ShortenPath.
        /// </summary>
        internal class BindingRuleBuilder
        {
            #region BuildBindingRule
            internal static NF_BINDING_RULE BuildBindingRule(object ip, String processName = null)
            {
                // Uses flag 2 and sets newLocalIpAddress to the bytes of ip. A null processName
                // stays null on the rule.
                NF_BINDING_RULE rule = new NF_BINDING_RULE();
                rule.filteringFlag = 2; // Binding rule no incremental flag
                rule.ip_family = (ushort)((IPAddress)ip).AddressFamily;
                rule.newLocalIpAddress = ((IPAddress)ip).GetAddressBytes();
                rule.processName = processName;

                return rule;
            }
            #endregion BuildBindingRule

            #region BuildFamilyBindingRule
            internal static NF_BINDING_RULE BuildFamilyBindingRule(AddressFamily family, String processName = null)
            {
                // Uses flag 0 instead of 2 and sets no newLocalIpAddress, so only the family and
                // the optional process name are filled in.
                NF_BINDING_RULE rule = new NF_BINDING_RULE();
                rule.filteringFlag = 0; // Binding rule no incremental flag
                rule.ip_family = (ushort)family;
                rule.processName = processName;

                return rule;
            }
            #endregion BuildFamilyBindingRule
        }
    }
}
