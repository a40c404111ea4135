using System;
using System.Runtime.InteropServices;

namespace Interop.Adapters
{
	/// <summary>
	/// Pack = 1 leaves no padding: Port starts at offset 9 and the whole record is 95 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct AdapterInfo
	{
		public int Flags;

		public uint Length;

		public byte Kind;

		public ushort Port;

		public ushort Version;

		public ushort Reserved;

		/// <summary>
		/// Each of the four arrays must hold exactly 16 bytes before marshaling, or it throws.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] Key1;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] Key2;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] Token;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] Secret;

		public uint Timestamp;

		public ushort SubCode;

		public ushort ExtraCode;

		public int Result;

		public int ErrorCode;
	}
}
