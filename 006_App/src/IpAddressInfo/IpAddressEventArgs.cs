/*
 * Carries an IP address string and a detail string as event data, both fixed at construction and
 * only readable afterwards.
 */
using System;
using System.Runtime.CompilerServices;

namespace IpAddressInfo
{
	internal class IpAddressEventArgs : EventArgs
	{
		private readonly string ipAddress;
		private readonly string detail;

		public string IPAddress
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return ipAddress;
			}
		}

		/// <summary>
		/// Detail is read through a method, unlike IPAddress.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetDetail()
		{
			return detail;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IpAddressEventArgs(string ipAddress, string detail)
		{
			this.ipAddress = ipAddress;
			this.detail = detail;
		}
	}
}
