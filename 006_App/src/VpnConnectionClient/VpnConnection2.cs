/*
 * Wraps an inner IConnection and forwards each operation to it through ServiceMethod.Run, while
 * re-raising the inner side's callbacks as .NET events on this object. SetInner has to be called
 * before any forwarding member, because the inner connection starts unset. Connect and Disconnect
 * announce a transitional state first. If the call fails, they announce the state read back from
 * the inner connection and rethrow. RAS phonebook preparation is remembered in a flag, so after
 * one success it is not repeated. ApiResolve turns the Notice returned by Resolver into IP
 * addresses.
 */
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Calmedor.Common.Rpc;
using System;
using System.Net;
using System.Net.Sockets;
using App.Vpn;
using Notices2;

namespace VpnConnectionClient {
	class VpnConnection2 : IVpnConnection, IConnection, IConnectionCallback {
		readonly ILogger logger;
		IConnection inner;
		bool rasBookPrepared;
		Func<string, Notice> resolver;
		public Func<string, Notice> Resolver {
			get {
				return resolver;
			}
			set {
				resolver = value;
			}
		}
		public event EventHandler NetworkDisabled;
		public event EventHandler HideFirewallException;
		public event EventHandler<TrafficInfo> TrafficUpdated;
		public event EventHandler<ConnectionStateChanged> ConnectionStateChanged;
		public event EventHandler<string> SoftEtherVpnUpdated;
		public event EventHandler<NetworkChangeInfo> NetworkChanged;
		/// <summary>
		/// With no logger given, one named "ServiceFullControlConnection" is taken from
		/// LoggerFactory.
		/// </summary>
		public VpnConnection2(ILogger logger = null) {
			if (logger == null) {
				logger = LoggerFactory.Get("ServiceFullControlConnection");
			}
			this.logger = logger;
		}
		/// <summary>
		/// A null connection is rejected with ArgumentNullException, so forwarding members never
		/// see a null set through here.
		/// </summary>
		internal void SetInner(IConnection connection) {
			this.inner = connection ?? throw new ArgumentNullException("ServiceFullControlConnection.SetInner");
		}
		/// <summary>
		/// Each callback copies the event to a local before the null check, so a handler removed
		/// between the check and the call cannot cause a null invocation.
		/// </summary>
		void IConnectionCallback.ConnectionStateChanged(ConnectionStateChanged e) {
			EventHandler<ConnectionStateChanged> handler = this.ConnectionStateChanged;
			if (handler != null) {
				handler(this, e);
			}
		}
		void IConnectionCallback.NetworkDisabled() {
			EventHandler handler = this.NetworkDisabled;
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		}
		void IConnectionCallback.TrafficUpdate(TrafficInfo e) {
			EventHandler<TrafficInfo> handler = this.TrafficUpdated;
			if (handler != null) {
				handler(this, e);
			}
		}
		void IConnectionCallback.OnHideFirewallException() {
			EventHandler handler = this.HideFirewallException;
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		}
		void IConnectionCallback.OnNetworkChange(NetworkChangeInfo e) {
			EventHandler<NetworkChangeInfo> handler = this.NetworkChanged;
			if (handler != null) {
				handler(this, e);
			}
		}
		void IConnectionCallback.SoftEtherVpnUpdated(string e) {
			EventHandler<string> handler = this.SoftEtherVpnUpdated;
			if (handler != null) {
				handler(this, e);
			}
		}
		/// <summary>
		/// Resolver is invoked directly, so it must be assigned first. The title holds the IPv4
		/// text and the subtitle the IPv6 text. Unspecified reads both, InterNetwork reads only the
		/// title, InterNetworkV6 reads only the subtitle, and any other family reads neither.
		/// </summary>
		IPAddress[] IConnectionCallback.ApiResolve(string host, AddressFamily addressFamily) {
			var notice = this.Resolver.Invoke(host);
			if (notice == null) {
				return Array.Empty<IPAddress>();
			}
			string ipv4Text, ipv6Text;
			if (addressFamily == AddressFamily.Unspecified) {
				ipv4Text = notice.GetTitle();
				ipv6Text = notice.GetSubtitle();
			} else {
				bool wantsIpv4 = addressFamily == AddressFamily.InterNetwork;
				ipv4Text = wantsIpv4 ? notice.GetTitle() : null;
				bool wantsIpv6 = addressFamily == AddressFamily.InterNetworkV6;
				ipv6Text = wantsIpv6 ? notice.GetSubtitle() : null;
			}
			IPAddress ipv4;
			IPAddress ipv6;
			IPAddress.TryParse(ipv4Text ?? string.Empty, out ipv4);
			IPAddress.TryParse(ipv6Text ?? string.Empty, out ipv6);
			if (ipv4 != null) {
				if (ipv6 != null) {
					return new[] { ipv4, ipv6 };
				}
				return new[] { ipv4 };
			}
			if (ipv6 != null) {
				return new[] { ipv6 };
			}
			return Array.Empty<IPAddress>();
		}
		/// <summary>
		/// Every state raised here carries the Lockdown force mode and a disconnect reason, which
		/// is Unknown unless given.
		/// </summary>
		void NotifyStateChanged(ConnectionState state, DisconnectReason reason = DisconnectReason.Unknown) {
			ConnectionStateChanged change = new ConnectionStateChanged(state) {
				DisconnectReason = new DisconnectReason?(reason)
			};
			change.ForceMode = ConnectionStateForceMode.Lockdown;
			((IConnectionCallback)this).ConnectionStateChanged(change);
		}
		void IConnection.PrepareRasBook() {
			ServiceMethod.Run(delegate {
				this.inner.PrepareRasBook();
			});
		}
		/// <summary>
		/// After one success the flag makes later calls return at once. A failure leaves the flag
		/// false, so the next call tries again. The error is always logged and is rethrown only
		/// when rethrow is true.
		/// </summary>
		public void PrepareRasBook(bool rethrow) {
			if (this.rasBookPrepared) {
				return;
			}
			try {
				this.rasBookPrepared = false;
				((IConnection)this).PrepareRasBook();
				this.rasBookPrepared = true;
				return;
			} catch (Exception ex) {
				this.logger.Error("PrepareRasBook exception:", ex);
				if (rethrow) {
					throw;
				}
			}
		}
		/// <summary>
		/// Starts as IPAddress.None, which is returned if the delegate never assigns a value.
		/// </summary>
		public IPAddress RemoteAddress() {
			IPAddress remoteAddress = IPAddress.None;
			ServiceMethod.Run(delegate {
				remoteAddress = this.inner.RemoteAddress();
			});
			return remoteAddress;
		}
		public void Connect(ConnectOptions connectOptions) {
			NotifyStateChanged(ConnectionState.Connecting);
			try {
				// Only RAS protocols trigger phonebook preparation, and a failure there aborts the
				// connect through the catch below.
				EnsureRasBookForProtocol(connectOptions.Protocol);
				ServiceMethod.Run(delegate {
					this.inner.Connect(connectOptions);
				});
				// The password is cleared only after the inner connect returns.
				connectOptions.Password = null;
			} catch (Exception) {
				// Reports the state read back from the inner connection with reason None, then
				// rethrows the original exception.
				NotifyStateChanged(this.GetCurrentConnectionState(), DisconnectReason.None);
				throw;
			}
		}
		public void Disconnect(bool hard) {
			NotifyStateChanged(ConnectionState.Disconnecting);
			try {
				ServiceMethod.Run(delegate {
					this.inner.Disconnect(hard);
				});
			} catch (Exception) {
				NotifyStateChanged(this.GetCurrentConnectionState(), DisconnectReason.None);
				throw;
			}
		}
		public bool CheckForExistingRasConnections() {
			// Preparation failures propagate here, because rethrow is true.
			PrepareRasBook(true);
			bool hasExistingConnection = false;
			ServiceMethod.Run(delegate {
				hasExistingConnection = this.inner.CheckForExistingRasConnections();
			});
			return hasExistingConnection;
		}
		public ConnectionInfo GetConnectionInfo() {
			ConnectionInfo connectionInfo = null;
			ServiceMethod.Run(delegate {
				connectionInfo = this.inner.GetConnectionInfo();
			});
			return connectionInfo;
		}
		/// <summary>
		/// Any failure is reported as Disconnected instead of being thrown, so the failure paths in
		/// Connect and Disconnect can call this without raising a second exception.
		/// </summary>
		public ConnectionState GetCurrentConnectionState() {
			ConnectionState connectionState = ConnectionState.Disconnected;
			try {
				ServiceMethod.Run(delegate {
					connectionState = this.inner.GetCurrentConnectionState();
				});
			} catch (Exception) {
				connectionState = ConnectionState.Disconnected;
			}
			return connectionState;
		}
		void EnsureRasBookForProtocol(VpnProtocol protocol) {
			if (protocol.IsRasProtocol()) {
				PrepareRasBook(true);
			}
		}
		public void BeginUpdateSoftEtherVpn(string source, string target) {
			ServiceMethod.Run(delegate {
				this.inner.BeginUpdateSoftEtherVpn(source, target);
			});
		}
		/// <summary>
		/// A failed call yields null, the same as having no pending network change.
		/// </summary>
		public NetworkChangeInfo GetLastNonHandledNetworkChange() {
			NetworkChangeInfo lastChange = null;
			try {
				ServiceMethod.Run(delegate {
					lastChange = this.inner.GetLastNonHandledNetworkChange();
				});
			} catch (Exception) {
				lastChange = null;
			}
			return lastChange;
		}
		public void EnableNetwork() {
			ServiceMethod.Run(delegate {
				this.inner.EnableNetwork();
			});
		}
	}
}
