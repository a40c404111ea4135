/*
 * Event data reporting a connection's state, whether it is connected and an optional disconnect
 * reason.
 */
using System;
using Calmedor.ComLib;

namespace bu0I3sSm5uB9WnKeOCy
{
	class NotificationMessageEventArgs : EventArgs
	{
		private ConnectionState state;
		private bool isConnected;
		/// <summary>
		/// Nullable; stays null unless a reason is set.
		/// </summary>
		private DisconnectReason? reason;
		
		public ConnectionState State {
			get { return state; }
			set { state = value; }
		}
		
		public bool IsConnected {
			get { return isConnected; }
			set { isConnected = value; }
		}
		
		public DisconnectReason? DisconnectReason {
			get { return reason; }
			set { reason = value; }
		}
	}
}
