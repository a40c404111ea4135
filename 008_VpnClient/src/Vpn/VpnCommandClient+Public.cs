/*
 * Declares `Exited`, raised by the exit handler that `Connect` attaches.
 */
using System;

namespace Vpn
{
	internal partial class VpnCommandClient
	{
		public event EventHandler Exited;
	}
}
