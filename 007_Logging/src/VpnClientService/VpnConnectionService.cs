/*
 * Exposes one VPN connection to a duplex WCF client, with one service instance per client session.
 * The constructor takes the caller's callback channel, creates a connection from the shared
 * ServiceContext, and subscribes to events on both the connection and the shared context. Each of
 * those events is forwarded to the client through the callback. Client calls such as
 * PrepareRasBook, Connect and Disconnect go to the connection, and failures come back to the
 * client as faults. Dispose detaches every handler, then tears down the connection, the callback
 * and the hosts entries.
 */
namespace VpnClientService {
	using System;
	using System.ServiceModel;
	using Calmedor.Common;
	using Calmedor.Common.Logging;
	using Calmedor.Common.Rpc;
	using Calmedor.ComLib;
	using Calmedor.VpnLib;
	using Calmedor.VpnLib.Helpers;
	using Calmedor.VpnLib.Vpn;
	using Calmedor.VpnLib.Vpn.Ras;

	/// <summary>
	/// ConcurrencyMode.Multiple lets calls and event forwarding from one session run at the same
	/// time on this instance.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
	internal class VpnConnectionService : Calmedor.ComLib.IConnection, IDisposable {
		/// <summary>
		/// Created once in the static constructor and shared by every session instance.
		/// </summary>
		private static readonly Logger Log;
		/// <summary>
		/// Owned by this session: it is created in the constructor and disposed in Dispose.
		/// </summary>
		private readonly Connection connection;
		private readonly IConnectionCallback callback;
		/// <summary>
		/// Stays null until PrepareRasBook succeeds.
		/// </summary>
		private string rasBookPath = null;

		static VpnConnectionService() {
			Log = new Logger(GetResourceString(1990), GetResourceString(242));
		}

		public VpnConnectionService() {
			// Needs a current OperationContext, so the instance must be created by WCF inside a
			// duplex session.
			callback = OperationContext.Current.GetCallbackChannel<IConnectionCallback>();
			ServiceContext context = ServiceContext.Instance;
			connection = (Connection)context.CreateConnection();
			connection.StateChanged += OnConnectionStateChanged;
			connection.NetworkBlocked += OnNetworkBlocked;
			connection.TrafficUpdated += OnTrafficUpdated;
			// These three events live on the process-wide ServiceContext and would keep reaching
			// this instance after the session ends unless Dispose removes them.
			context.SoftEtherVpnUpdater.Updated += OnSoftEtherVpnUpdated;
			context.HideFirewall.OnException += OnHideFirewallException;
			context.ExternAdapterChangeHandler.ExternAdapterChanged += OnExternAdapterChanged;
		}

		private void OnExternAdapterChanged(object sender, ExternAdapterChangeEventArgs args) {
			// Handled is set only after the callback returns, so a change the client did not
			// receive can still be fetched by GetLastNonHandledNetworkChange.
			Try.Catch(() => {
				callback.OnNetworkChange(args.NetworkChangeInfo);
				args.Handled = true;
			});
		}

		private void OnHideFirewallException(object sender, EventArgs args) {
			Try.Catch(() => callback.OnHideFirewallException());
		}

		private void OnSoftEtherVpnUpdated(object sender, string updateInfo) {
			Try.Catch(() => callback.SoftEtherVpnUpdated(updateInfo));
		}

		private void OnTrafficUpdated(object sender, TrafficInfo trafficInfo) {
			Try.Catch(() => callback.TrafficUpdate(trafficInfo));
		}

		private void OnNetworkBlocked(object sender, EventArgs args) {
			Try.Catch(() => callback.NetworkDisabled());
		}

		private void OnConnectionStateChanged(object sender, ConnectionStateChanged stateChange) {
			Try.Catch(() => callback.ConnectionStateChanged(stateChange));
		}

		/// <summary>
		/// Guards calls that need the path set by PrepareRasBook.
		/// </summary>
		private void EnsureRasBookPrepared() {
			if (rasBookPath == null) {
				throw new InvalidOperationException(GetResourceString(1376));
			}
		}

		/// <summary>
		/// Sends a synthetic notice through the same handler as real connection events, so the
		/// client sees it as an ordinary state change.
		/// </summary>
		private void RaiseStateChange(ConnectionState state, DisconnectReason reason = DisconnectReason.ClientRequest) {
			ConnectionStateChanged stateChange = new ConnectionStateChanged(state) {
				DisconnectReason = reason
			};
			stateChange.ForceMode = ConnectionStateForceMode.Down;
			OnConnectionStateChanged(this, stateChange);
		}

		public void EnableNetwork() {
			try {
				connection.FinalizeDisconnection();
			} catch (Exception ex) {
				throw ExceptionHelper.LogErrorAndRaiseFault(Log, GetResourceString(1432), ex, true);
			}
		}

		public void PrepareRasBook(string path) {
			if (path == null) {
				throw new ArgumentNullException(GetResourceString(1148));
			}
			try {
				RasHelper.PrepareRasBook(path);
			} catch (Exception ex) {
				throw ExceptionHelper.LogErrorAndRaiseFault(Log, GetResourceString(1462), ex, true);
			}
			// Stored only after preparation succeeds, so a failed call keeps the previous value.
			rasBookPath = path;
		}

		public void Connect(ConnectOptions options) {
			if (options == null) {
				throw new ArgumentNullException(GetResourceString(1494));
			}
			// Reports Connecting before the attempt starts.
			RaiseStateChange(ConnectionState.Connecting, DisconnectReason.ClientRequest);
			try {
				connection.Connect(options, rasBookPath);
			} catch (Exception ex) {
				// On failure, the actual state is re-sent with reason None so the client does not
				// stay at Connecting.
				RaiseStateChange(GetCurrentConnectionState(), DisconnectReason.None);
				// VpnConnectException is passed as not unexpected (false); any other exception is
				// passed as true.
				bool unexpected = !(ex is VpnConnectException);
				throw ExceptionHelper.LogErrorAndRaiseFault(Log, GetResourceString(1512), ex, unexpected);
			}
		}

		public bool CheckForExistingRasConnections() {
			try {
				EnsureRasBookPrepared();
				return connection.CheckForExistingRASConnection(rasBookPath);
			} catch (Exception ex) {
				throw ExceptionHelper.LogErrorAndRaiseFault(Log, GetResourceString(1530), ex, true);
			}
		}

		/// <summary>
		/// Never throws: a failed read is logged and reported as Disconnected, which keeps the
		/// failure paths of Connect and Disconnect from raising a second exception.
		/// </summary>
		public ConnectionState GetCurrentConnectionState() {
			try {
				return connection.State;
			} catch (Exception ex) {
				Log.ErrorWithSentry(GetResourceString(1594), ex, null, null);
				return ConnectionState.Disconnected;
			}
		}

		public void Disconnect(bool hard) {
			// A hard disconnect sends no Disconnecting notice beforehand.
			if (!hard) {
				RaiseStateChange(ConnectionState.Disconnecting, DisconnectReason.ClientRequest);
			}
			try {
				connection.Disconnect(hard);
			} catch (Exception ex) {
				RaiseStateChange(GetCurrentConnectionState(), DisconnectReason.None);
				throw ExceptionHelper.LogErrorAndRaiseFault(Log, GetResourceString(1666), ex, true);
			}
		}

		public void BeginUpdateSoftEtherVpn(string url, string hash) {
			try {
				ServiceContext.Instance.SoftEtherVpnUpdater.BeginUpdate(url, hash);
			} catch (Exception ex) {
				throw ExceptionHelper.LogErrorAndRaiseFault(Log, GetResourceString(1690), ex, true);
			}
		}

		public NetworkChangeInfo GetLastNonHandledNetworkChange() {
			try {
				ExternAdapterChangeEventArgs lastChange = ServiceContext.Instance.ExternAdapterChangeHandler.LastChange;
				// Returns a change at most once: it is null if already delivered by the event
				// handler or by an earlier poll.
				if (lastChange == null || lastChange.Handled) {
					return null;
				}
				lastChange.Handled = true;
				return lastChange.NetworkChangeInfo;
			} catch (Exception ex) {
				Log.ErrorWithSentry(GetResourceString(1740), ex, null, null);
				return null;
			}
		}

		public void Dispose() {
			Log.Debug(GetResourceString(1822));
			// Handlers are removed first, so the disconnect below sends nothing to a callback that
			// is about to close.
			connection.StateChanged -= OnConnectionStateChanged;
			connection.NetworkBlocked -= OnNetworkBlocked;
			connection.TrafficUpdated -= OnTrafficUpdated;
			ServiceContext context = ServiceContext.Instance;
			context.HideFirewall.OnException -= OnHideFirewallException;
			context.ExternAdapterChangeHandler.ExternAdapterChanged -= OnExternAdapterChanged;
			context.SoftEtherVpnUpdater.Updated -= OnSoftEtherVpnUpdated;
			try {
				connection.Disconnect(false);
				connection.Dispose();
			} catch (Exception ex) {
				Log.ErrorWithSentry(GetResourceString(1850), ex, null, null);
			}
			((ICommunicationObject)callback).SafeClose();
			try {
				NetworkHelper.DeleteHostsEntries();
			} catch (Exception ex) {
				Log.Error(GetResourceString(1914), ex);
			}
		}

		/// <summary>
		/// Every logger name, log message and exception text in this class comes from
		/// RuntimeBootstrapper.StringDecoder by numeric id.
		/// </summary>
		private static string GetResourceString(int id) {
			return RuntimeBootstrapper.StringDecoder.Decode(id);
		}
	}
}
