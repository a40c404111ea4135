/*
 * Mirrors a native binding rule byte for byte. Pack = 1 removes padding, and the inline arrays and
 * string make one flat block, so field order and sizes must not change.
 */
using System.Runtime.InteropServices;

namespace Calmedor.VpnLib.NetFilter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct NF_BINDING_RULE
    {
        public int protocol;

        public uint processId;

        /// <summary>
        /// Marshaled inline as a fixed 260-character UTF-16 buffer because of CharSet.Unicode, not
        /// as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string processName;

        public ushort localPort;

        public ushort ip_family;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] localIpAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] localIpAddressMask;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] newLocalIpAddress;

        public ushort newLocalPort;

        public ulong filteringFlag;
    }
}
