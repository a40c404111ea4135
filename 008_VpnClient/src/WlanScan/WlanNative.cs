/*
 * Reads Wi-Fi state from the native WLAN API through P/Invoke. Each public method opens its own
 * client handle, asks for interface, network or connection data, and copies the returned native
 * buffers into managed structs. It then frees those buffers in a finally block before closing the
 * handle. GetVisibleSsids and GetConnectedSsids are lazy iterators, so no native call happens
 * until enumeration starts, and their handle and buffers are released only when enumeration ends
 * or the enumerator is disposed. GetWifiInfo runs at once and returns null on any failure or when
 * the interface is not connected. The nested structs mirror native layouts, so their field order
 * and marshal attributes decide the byte offsets that are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Calmedor.ComLib;

namespace WlanScan
{
    internal abstract partial class WlanNative
    {
        /// <summary>
        /// Each import that returns uint returns a Win32 error code, and every caller here treats
        /// any nonzero result as failure.
        /// </summary>
        [DllImport("Wlanapi.dll", EntryPoint = "WlanOpenHandle")]
        private static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint clientHandle);

        [DllImport("Wlanapi.dll", EntryPoint = "WlanCloseHandle")]
        private static extern uint WlanCloseHandle(nint clientHandle, nint reserved);

        [DllImport("Wlanapi.dll", EntryPoint = "WlanFreeMemory")]
        private static extern void WlanFreeMemory(nint memory);

        [DllImport("Wlanapi.dll", EntryPoint = "WlanEnumInterfaces")]
        private static extern uint WlanEnumInterfaces(nint clientHandle, nint reserved, out nint interfaceList);

        [DllImport("Wlanapi.dll", EntryPoint = "WlanGetAvailableNetworkList")]
        private static extern uint WlanGetAvailableNetworkList(nint clientHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, uint flags, nint reserved, out nint availableNetworkList);

        /// <summary>
        /// data is passed by ref and receives a native buffer that the caller must release with
        /// WlanFreeMemory, while dataSize receives that buffer's length.
        /// </summary>
        [DllImport("Wlanapi.dll", EntryPoint = "WlanQueryInterface")]
        private static extern uint WlanQueryInterface(nint clientHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, WlanOpcodeValueType opCode, nint reserved, out uint dataSize, ref nint data, nint opcodeValueType);

        public static IEnumerable<string> GetVisibleSsids()
        {
            nint clientHandle = IntPtr.Zero;
            nint interfaceList = IntPtr.Zero;
            nint networkList = IntPtr.Zero;
            try
            {
                uint negotiatedVersion;
                if (WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, out clientHandle) != 0)
                    yield break;
                if (WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaceList) != 0)
                    yield break;

                // The interface list is read into a NetworkList, whose entries supply one
                // InterfaceGuid each for the per-interface queries below.
                NetworkList interfaces = new NetworkList(interfaceList);
                foreach (AvailableNetwork network in interfaces.Networks)
                {
                    // The out argument below overwrites networkList, so the previous interface's
                    // buffer is freed first and zeroed so it is not freed again.
                    if (networkList != IntPtr.Zero)
                    {
                        WlanFreeMemory(networkList);
                        networkList = IntPtr.Zero;
                    }
                    // A failure for one interface skips only that interface, and the remaining
                    // interfaces are still queried.
                    if (WlanGetAvailableNetworkList(clientHandle, network.InterfaceGuid, 2, IntPtr.Zero, out networkList) != 0)
                        continue;

                    BssList bssList = new BssList(networkList);
                    // Each BSS entry yields one SSID, so an SSID reached through several entries
                    // or interfaces appears more than once. An SSID with invalid UTF-8 yields an
                    // empty string.
                    foreach (BssEntry entry in bssList.Entries)
                        yield return entry.Ssid.ToString();
                }
            }
            finally
            {
                // Buffers are freed before the handle that produced them is closed.
                if (networkList != IntPtr.Zero)
                    WlanFreeMemory(networkList);
                if (interfaceList != IntPtr.Zero)
                    WlanFreeMemory(interfaceList);
                if (clientHandle != IntPtr.Zero)
                    WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        public static WifiInfo GetWifiInfo(Guid interfaceGuid)
        {
            nint clientHandle = IntPtr.Zero;
            nint connectionData = IntPtr.Zero;
            try
            {
                uint negotiatedVersion;
                if (WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, out clientHandle) != 0)
                    return null;
                // negotiatedVersion is reused here only to receive the buffer size, which is never
                // read.
                if (WlanQueryInterface(clientHandle, interfaceGuid, WlanOpcodeValueType.wlan_intf_opcode_current_connection, IntPtr.Zero, out negotiatedVersion, ref connectionData, IntPtr.Zero) != 0)
                    return null;

                // The struct is copied out of the native buffer, so connection stays valid after
                // the finally block frees connectionData.
                ConnectionAttributes connection = Marshal.PtrToStructure<ConnectionAttributes>(connectionData);
                if (connection.State != WlanInterfaceState.wlan_interface_state_connected)
                    return null;

                WifiInfo info = new WifiInfo();
                info.IsSecure = connection.SecurityAttributes.IsSecurityEnabled;
                info.Ssid = connection.AssociationAttributes.Ssid.ToString();
                return info;
            }
            finally
            {
                if (connectionData != IntPtr.Zero)
                    WlanFreeMemory(connectionData);
                if (clientHandle != IntPtr.Zero)
                    WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        public static IEnumerable<string> GetConnectedSsids()
        {
            nint clientHandle = IntPtr.Zero;
            nint interfaceList = IntPtr.Zero;
            nint connectionData = IntPtr.Zero;
            try
            {
                uint dataSize;
                if (WlanOpenHandle(2, IntPtr.Zero, out dataSize, out clientHandle) != 0)
                    yield break;
                if (WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaceList) != 0)
                    yield break;

                NetworkList interfaces = new NetworkList(interfaceList);
                foreach (AvailableNetwork network in interfaces.Networks)
                {
                    if (connectionData != IntPtr.Zero)
                    {
                        WlanFreeMemory(connectionData);
                        connectionData = IntPtr.Zero;
                    }
                    if (WlanQueryInterface(clientHandle, network.InterfaceGuid, WlanOpcodeValueType.wlan_intf_opcode_current_connection, IntPtr.Zero, out dataSize, ref connectionData, IntPtr.Zero) != 0)
                        continue;

                    ConnectionAttributes connection = Marshal.PtrToStructure<ConnectionAttributes>(connectionData);
                    // An interface in any state other than connected contributes no SSID.
                    if (connection.State != WlanInterfaceState.wlan_interface_state_connected)
                        continue;

                    AssociationAttributes association = connection.AssociationAttributes;
                    yield return association.Ssid.ToString();
                }
            }
            finally
            {
                if (connectionData != IntPtr.Zero)
                    WlanFreeMemory(connectionData);
                if (interfaceList != IntPtr.Zero)
                    WlanFreeMemory(interfaceList);
                if (clientHandle != IntPtr.Zero)
                    WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        private partial struct NetworkList
        {
            public uint NumberOfItems;
            public uint Index;
            public AvailableNetwork[] Networks;

            /// <summary>
            /// Reads a 32-bit integer at a byte offset from pointer, the same way BssList reads its
            /// header fields inline.
            /// </summary>
            internal static int ReadInt32At(nint pointer, int offset)
            {
                return Marshal.ReadInt32(pointer, offset);
            }
        }

        private struct BssList
        {
            public uint NumberOfItems;
            public uint TotalSize;
            public BssEntry[] Entries;

            /// <summary>
            /// The native list is a header of two 32-bit counts followed by entries packed back to
            /// back. For example, with a BssEntry size of S, entry 2 is read from listPointer + 8 +
            /// 2*S. The address is computed through ToInt64 so the sum does not overflow on 64-bit
            /// pointers.
            /// </summary>
            public BssList(IntPtr listPointer)
            {
                NumberOfItems = (uint)Marshal.ReadInt32(listPointer, 0);
                TotalSize = (uint)Marshal.ReadInt32(listPointer, 4);
                // A count of zero gives an empty array and no reads past the 8-byte header.
                Entries = new BssEntry[(int)NumberOfItems];
                for (int i = 0; i < NumberOfItems; i++)
                {
                    IntPtr entryPointer = new IntPtr(listPointer.ToInt64() + 8 + Marshal.SizeOf<BssEntry>() * i);
                    Entries[i] = Marshal.PtrToStructure<BssEntry>(entryPointer);
                }
            }
        }

        private struct Dot11Ssid
        {
            public uint Length;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Bytes;

            /// <summary>
            /// Code page 65001 is UTF-8. The exception fallback makes invalid byte sequences throw
            /// while decoding, and ToString turns that exception into an empty string.
            /// </summary>
            private static readonly Encoding SsidEncoding =
                Encoding.GetEncoding(65001, EncoderFallback.ReplacementFallback, DecoderFallback.ExceptionFallback);

            public byte[] GetBytes()
            {
                if (Bytes == null)
                    return null;
                // Length says how many of the 32 inline bytes are in use. Take stops at the end of
                // the array, so a Length above 32 returns all 32 bytes, and a Length of 0 returns
                // an empty array that decodes to an empty string.
                return Bytes.Take((int)Length).ToArray();
            }

            public override string ToString()
            {
                if (Bytes == null)
                    return string.Empty;
                try
                {
                    return SsidEncoding.GetString(GetBytes());
                }
                catch (DecoderFallbackException)
                {
                    return string.Empty;
                }
            }
        }

        private struct MacAddress
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Octets;

            public byte[] GetBytes()
            {
                if (Octets == null)
                    return null;
                // ToArray returns a copy, so changes to the result do not reach Octets.
                return Octets.ToArray();
            }

            public override string ToString()
            {
                if (Octets == null)
                    return string.Empty;
                // BitConverter gives uppercase hex pairs joined by hyphens, such as
                // 00-1A-2B-3C-4D-5E, and the hyphens are replaced by colons.
                return BitConverter.ToString(Octets).Replace('-', ':');
            }
        }

        private struct AssociationAttributes
        {
            public Dot11Ssid Ssid;
            public Dot11BssType BssType;
            public MacAddress Bssid;
            public Dot11PhyType PhyType;
            public uint PhyIndex;
            public uint SignalQuality;
            public uint RxRate;
            public uint TxRate;
        }

        private struct SecurityAttributes
        {
            /// <summary>
            /// Marshalled as a 4-byte Win32 BOOL, so each of these flags occupies four bytes in the
            /// layout.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool IsSecurityEnabled;

            [MarshalAs(UnmanagedType.Bool)]
            public bool IsOneXEnabled;

            public Dot11AuthAlgorithm AuthAlgorithm;
            public Dot11CipherAlgorithm CipherAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AvailableNetwork
        {
            public Guid InterfaceGuid;

            /// <summary>
            /// With CharSet.Unicode this is 256 UTF-16 characters stored inline, 512 bytes in all,
            /// and the managed string ends at the first null character.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProfileName;

            public WlanInterfaceState State;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ConnectionAttributes
        {
            /// <summary>
            /// Fields are read in declaration order with sequential layout, so reordering them
            /// would shift every later offset.
            /// </summary>
            public WlanInterfaceState State;
            public WlanConnectionMode ConnectionMode;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProfileName;

            public AssociationAttributes AssociationAttributes;
            public SecurityAttributes SecurityAttributes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BssEntry
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DisplayName;

            public Dot11Ssid Ssid;
            public Dot11BssType BssType;
            public uint NumberOfBssids;
            /// <summary>
            /// Bool fields without MarshalAs use the default struct marshaling of a 4-byte BOOL,
            /// which keeps them the same width as the attributed flags above.
            /// </summary>
            public bool IsPrivate;
            public uint LinkQuality;
            public uint ChannelCenterFrequency;

            /// <summary>
            /// Fixed inline array of eight entries, and all eight are copied however many are in
            /// use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Dot11PhyType[] PhyTypes;

            public bool IsInRegDomain;
            public uint BeaconPeriod;
            public bool IsAssociated;
            public Dot11AuthAlgorithm AuthAlgorithm;
            public Dot11CipherAlgorithm CipherAlgorithm;
            public uint IeOffset;
            public uint IeSize;
        }
    }
}
