using System.Runtime.InteropServices;

namespace Calmedor.VpnLib.NetFilter
{
    /// <summary>
    /// Packed with no padding, so the byte direction is immediately followed by localPort. Field
    /// order must match the driver's native layout exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct NF_RULE_EX
    {
        public int protocol;

        public uint processId;

        public byte direction;

        public ushort localPort;

        public ushort remotePort;

        public ushort ip_family;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] localIpAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] localIpAddressMask;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] remoteIpAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] remoteIpAddressMask;

        /// <summary>
        /// filteringFlag is 32-bit here but 64-bit in NF_BINDING_RULE. Keep each width as declared.
        /// </summary>
        public uint filteringFlag;

        public ushort toLocalPort;

        public ushort toRemotePort;

        public int interfaceId;

        public int subInterfaceId;

        /// <summary>
        /// Marshalled as a fixed 260-character UTF-16 buffer at the end of the struct. Longer names
        /// are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string processName;

        /// <summary>Where a redirect rule sends the flow: a sockaddr_in or sockaddr_in6 in a 28-byte buffer.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
        public byte[] redirectTo;

        /// <summary>The process of the local proxy a redirect rule serves, whose own flows are not redirected.</summary>
        public uint localProxyProcessId;
    }
}
