using System.Runtime.InteropServices;

namespace Interop.Packets
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct PacketHeader
	{
		public uint Length;

		public int Status;

		/// <summary>
		/// Marshaling copies exactly one byte here; with Pack = 1 it sits at offset 8, right after
		/// Status.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
		public byte[] Data;
	}
}
