using System;
using System.Runtime.InteropServices;

namespace Calmedor.VpnLib.NetFilter
{
	/// <summary>
	/// Pack = 1 leaves no padding: localPort starts at offset 9 and the whole record is 95 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct NF_RULE
	{
		public int protocol;

		public uint processId;

		public byte direction;

		public ushort localPort;

		public ushort remotePort;

		public ushort ip_family;

		/// <summary>
		/// Each of the four arrays must hold exactly 16 bytes before marshaling, or it throws.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] localIpAddress;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] localIpAddressMask;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] remoteIpAddress;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] remoteIpAddressMask;

		public uint filteringFlag;

		public ushort toLocalPort;

		public ushort toRemotePort;

		public int interfaceId;

		public int subInterfaceId;
	}
}
