/*
 * Byte-packed header that places a 32-bit size directly before a native adapter record, with no
 * padding between them, for marshalling.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.InteropServices;

using Calmedor.Common;

using Microsoft.Win32;

namespace NativeInterop
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedHeader
    {
        public uint Size;
        public NativeTypes.AdapterRecord Info;
    }
}
