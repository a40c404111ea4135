/*
 * Byte-packed native layout: two 32-bit fields, a mode byte, a 16-bit port and two 28-byte arrays,
 * totalling 4+4+1+2+28+28 = 67 bytes without padding.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeHeaders
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AdapterInfoBlock
    {
        public UInt32 TotalSize;
        public UInt32 Counter;
        public byte Mode;
        public UInt16 Port;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
        public byte[] Key;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
        public byte[] Iv;
    }
}
