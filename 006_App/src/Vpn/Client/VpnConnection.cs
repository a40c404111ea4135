/*
 * Wraps a service-side IConnection so client code can drive a VPN connection and receive its
 * notifications as ordinary .NET events. SetConnection must supply the service object before any
 * forwarding method runs, since each one casts the stored field and calls through
 * ServiceMethod.Run. The service reports back through the explicit IConnectionCallback members,
 * which re-raise the matching events. Connect and Disconnect also raise local state changes
 * through that same callback path, so subscribers see the client-side transitions and the
 * service-side ones on one event.
 */
using System;
using System.IO;
using ConnectionState = Calmedor.ComLib.ConnectionState;
using DisconnectReason = Calmedor.ComLib.DisconnectReason;
using ConnectionStateChanged = Calmedor.ComLib.ConnectionStateChanged;
using ConnectOptions = Calmedor.ComLib.ConnectOptions;
using NetworkChangeInfo = Calmedor.ComLib.NetworkChangeInfo;
using ConnectionStateForceMode = Calmedor.ComLib.ConnectionStateForceMode;
using Calmedor.ComLib;
using Calmedor.Common.Rpc;
using Configuration;

namespace Vpn.Client
{
	internal class VpnConnection : ConnectionBase, IConnection, IConnectionCallback
	{
		/// <summary>
		/// Declared as object and cast to Logger when used; the constructor creates a
		/// "ConnectionManager" logger when none is passed.
		/// </summary>
		private readonly object logger;

		/// <summary>
		/// Held as object and cast to IConnection on every call; stays null until SetConnection is
		/// called.
		/// </summary>
		private object connection;
		/// <summary>
		/// Set only after a successful preparation, so a failed attempt is retried on the next
		/// call.
		/// </summary>
		private bool isRasBookPrepared;

		private readonly string rasBookPath;

		public event EventHandler NetworkDisabled;
		public event EventHandler HideFirewallException;
		public event EventHandler<TrafficInfo> TrafficUpdated;
		public event EventHandler<ConnectionStateChanged> ConnectionStateChanged;
		public event EventHandler<string> SoftEtherVpnUpdated;
		public event EventHandler<NetworkChangeInfo> NetworkChanged;

		public VpnConnection(Logger log = null)
		{
			if (log == null)
				log = new Logger("ConnectionManager");
			logger = log;

			// Combines a directory obtained from the settings provider with the configured
			// "NetworkConfigs" value.
			rasBookPath = System.IO.Path.Combine((string)((AutoConnectHost.AppContext)SettingsProvider.YQYJIyhkn()).bclxWkyY9N(), (string)Configuration.GlobalConfig.Get("NetworkConfigs"));
		}

		internal void SetConnection(IConnection serviceConnection)
		{
			connection = serviceConnection ?? throw new ArgumentNullException("connection");
		}

		#region IConnectionCallback

		void IConnectionCallback.ConnectionStateChanged(ConnectionStateChanged stateChanged)
		{
			// Copying the delegate to a local first means a subscriber removed between the null
			// check and the call cannot cause a null invocation.
			EventHandler<ConnectionStateChanged> handler = ConnectionStateChanged;
			if (handler != null)
				handler(this, stateChanged);
		}

		void IConnectionCallback.NetworkDisabled()
		{
			EventHandler handler = NetworkDisabled;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		void IConnectionCallback.TrafficUpdate(TrafficInfo trafficInfo)
		{
			var handler = TrafficUpdated;
			if (handler != null)
				handler(this, trafficInfo);
		}

		void IConnectionCallback.OnHideFirewallException()
		{
			var handler = HideFirewallException;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		void IConnectionCallback.OnNetworkChange(NetworkChangeInfo changeInfo)
		{
			EventHandler<NetworkChangeInfo> handler = NetworkChanged;
			if (handler != null)
				handler(this, changeInfo);
		}

		void IConnectionCallback.SoftEtherVpnUpdated(string version)
		{
			var handler = SoftEtherVpnUpdated;
			if (handler != null)
				handler(this, version);
		}

		#endregion

		private void RaiseStateChanged(ConnectionState state, DisconnectReason reason = DisconnectReason.Unset)
		{
			// Sends the locally built change through the callback, so it reaches subscribers on
			// the same path as service notifications.
			VpnConnection callback = this;
			ConnectionStateChanged stateChanged = new ConnectionStateChanged(state) { DisconnectReason = reason };
			// Every locally raised change carries the CleanUp force mode, including the Connecting
			// one.
			stateChanged.ForceMode = ConnectionStateForceMode.CleanUp;

			((IConnectionCallback)callback).ConnectionStateChanged(stateChanged);
		}

		void IConnection.PrepareRasBook(string bookPath)
		{
			ServiceMethod.Run(() => ((IConnection)connection).PrepareRasBook(bookPath));
		}

		public void PrepareRasBook(bool throwOnError)
		{
			// After a successful preparation, further calls return at once without contacting the
			// service again.
			if (isRasBookPrepared)
				return;

			try
			{
				isRasBookPrepared = false;

				ServiceMethod.Run(() => ((IConnection)connection).PrepareRasBook(rasBookPath));

				isRasBookPrepared = true;
			}
			catch (Exception ex)
			{
				// Attaches the path to the exception so that the logged entry, and any rethrown
				// exception, shows which book failed.
				ex.Data.Add("RasBookPath", rasBookPath);
				((Logger)logger).Error("Failed to set ras profile", ex);

				if (throwOnError)
					throw;
			}
		}

		public void Connect(ConnectOptions connectOptions)
		{
			// Subscribers see Connecting before the service is contacted, even if preparation then
			// fails.
			RaiseStateChanged(ConnectionState.Connecting);

			try
			{
				PrepareRasBookForProtocol(connectOptions.Protocol);
				ServiceMethod.Run(() =>
				{
					((IConnection)connection).Connect(connectOptions);
				});
				// Cleared only after the service call returns; the exception path leaves it set.
				connectOptions.Password = null;
			}
			catch (Exception)
			{
				// On failure the real state is read back from the service, which falls back to
				// NotConnected, and reported with UserInitiated before the exception is rethrown.
				RaiseStateChanged(GetCurrentConnectionState(), DisconnectReason.UserInitiated);
				throw;
			}
		}

		public void Disconnect(bool hard)
		{
			// A soft disconnect announces CleanUp right away; a hard one reports nothing unless
			// the call fails.
			if (!hard)
				RaiseStateChanged(ConnectionState.CleanUp);

			try
			{
				ServiceMethod.Run(() =>
				{
					((IConnection)connection).Disconnect(hard);
				});
			}
			catch (Exception)
			{
				RaiseStateChanged(GetCurrentConnectionState(), DisconnectReason.UserInitiated);
				throw;
			}
		}

		public bool CheckForExistingRasConnections()
		{
			// Passes true, so a book that cannot be prepared throws here instead of giving a false
			// answer.
			PrepareRasBook(true);

			bool hasExisting = false;
			ServiceMethod.Run(() =>
			{
				hasExisting = ((IConnection)connection).CheckForExistingRasConnections();
			});

			return hasExisting;
		}

		public ConnectionState GetCurrentConnectionState()
		{
			// Any service failure produces NotConnected rather than an exception, which the error
			// paths of Connect and Disconnect rely on.
			var state = ConnectionState.NotConnected;
			try
			{
				ServiceMethod.Run(() =>
				{
					state = ((IConnection)connection).GetCurrentConnectionState();
				});
			}
			catch (Exception)
			{
				state = ConnectionState.NotConnected;
			}

			return state;
		}

		private void PrepareRasBookForProtocol(VpnProtocol protocol)
		{
			// Only RAS protocols need the phone book; other protocols connect without it.
			if (protocol.IsRasProtocol())
				PrepareRasBook(true);
		}

		public void BeginUpdateSoftEtherVpn(string updateTarget, string updateSource)
		{
			ServiceMethod.Run(() =>
			{
				((IConnection)connection).BeginUpdateSoftEtherVpn(updateTarget, updateSource);
			});
		}

		public NetworkChangeInfo GetLastNonHandledNetworkChange()
		{
			// Null means either that no unhandled change exists or that the service call failed.
			NetworkChangeInfo change = null;
			try
			{
				ServiceMethod.Run(() =>
				{
					change = ((IConnection)connection).GetLastNonHandledNetworkChange();
				});
			}
			catch (Exception)
			{
				change = null;
			}

			return change;
		}

		public void EnableNetwork()
		{
			ServiceMethod.Run(EnableNetworkCore);
		}

		private void EnableNetworkCore()
		{
			((IConnection)connection).EnableNetwork();
		}
	}
}
