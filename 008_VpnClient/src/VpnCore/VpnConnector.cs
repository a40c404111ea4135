/*
 * Wraps a DotRas dial-up VPN connection and reports its state to subscribers as
 * ConnectionStateChanged events. The public constructor writes the same IP addresses and phone
 * number into every entry of the named phone book. FindActiveConnection instead attaches to an
 * already connected entry through the private constructor. Both constructors subscribe to the
 * watcher's Disconnected event with raising turned off, and ApplyConnection turns it on only after
 * the adapter and DNS are set up. Dialer errors and watcher disconnects both surface as
 * Disconnected states.
 */
using ComLib;
using ConnectionEvents;
using DotRas;
using Calmedor.Common;
using Hy3NN77HpgSEHDeUIKG;
using Mo2jLmkfLeaBSQFapE;
using R3WplczKFOUn1LvJbc;
using RkplYJtwKbkR9Xhmyb;
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace VpnCore {
	internal partial class VpnConnector : IVpnConnection, IDisposable {
		private static readonly Logger Log = new Logger("", "");

		private readonly string _name;
		private readonly RasConnectionWatcher _watcher;
		private readonly object _syncRoot;
		private readonly VpnProtocol _protocol;
		/// <summary>
		/// Handle of the followed connection; OnDisconnected ignores disconnects of any other
		/// handle.
		/// </summary>
		private RasHandle _handle;
		private PhoneBookEntry _entry;
		private RasDialer _dialer;
		private event EventHandler<ConnectionStateChanged> StateChanged;

		public VpnProtocol Protocol => _protocol;

		public VpnConnector(string name, VpnProtocol protocol, string phone_book, IPAddress[] local_ip_list) {
			_name = name ?? throw new ArgumentNullException(nameof(name));

			_protocol = protocol;
			// Every entry gets the same address list and phone number, not just one matching
			// entry.
			using(var Vpn = new PhoneBook(name)) {
				foreach(var Entry in Vpn.GetEntries())
				{
					Entry.SetIpAddresses(local_ip_list, false);
					Entry.SetPhoneNumber(phone_book);
				}
			}
			_watcher = new RasConnectionWatcher();
			_syncRoot = new object();

			WatchDisconnects();
		}

		private VpnConnector(string name, RasConnection connection) {
			if(connection == null)
				throw new ArgumentNullException(nameof(connection));

			_name = name ?? throw new ArgumentNullException(nameof(name));

			// First throws when no entry matches the connection's entry name; FindActiveConnection
			// catches that and tries the next connection.
			using(var Vpn = new PhoneBook(name))
				_entry = Vpn.GetEntries().First(e => e.GetName() == connection.EntryName);

			_protocol = _entry.GetProtocol();
			_watcher = new RasConnectionWatcher();
			_syncRoot = new object();

			WatchDisconnects();
			// Stored before ApplyConnection enables the watcher, so the first disconnect event can
			// already be matched.
			_handle = connection.Handle;

			// False because the connection is already up; no Connected event is raised for an
			// attached connection.
			ApplyConnection(false, connection);
		}

		public void AddStateChangedHandler(EventHandler<ConnectionStateChanged> handler) => StateChanged += handler;

		public void RemoveStateChangedHandler(EventHandler<ConnectionStateChanged> handler) => StateChanged -= handler;

		private void WatchDisconnects() {
			// Events stay off until ApplyConnection enables them once the connection is
			// configured.
			_watcher.EnableRaisingEvents = false;
			_watcher.Disconnected += OnDisconnected;
		}

		private void RaiseStateChanged(ConnectionStateChanged c) => StateChanged?.Invoke(this, c);

		public void SetCredentials(NetworkCredential c) {
			lock(_syncRoot)
				ApplyCredentials(c);
		}

		private void OnDialerStateChanged(object sender, StateChangedEventArgs e) {
			Log.Debug("state: " + e.State);

			// Zero means no error; intermediate dial states are only logged.
			if(e.ErrorCode == 0)
				return;

			Log.Warn("ErrorMessage: {0}, ErrorCode: {1}", e.ErrorMessage, e.ErrorCode);
			// Error code 691 maps to AuthFail, every other nonzero code to Unknown.
			var Retval = new ConnectionStateChanged(ConnectionState.Disconnected) {
				DisconnectReason = e.ErrorCode == 691? DisconnectReason.AuthFail: DisconnectReason.Unknown
			};
			Retval.Message = e.ErrorMessage;
			RaiseStateChanged(Retval);
		}

		private void ApplyConnection(bool raiseConnected, RasConnection connection) {
			var Editor = new RasEntryEditor(connection.Device.Name, _entry.GetName());
			ChangeTracker.Track(Editor);
			Editor.Apply();

			var Addresses = _entry.GetIpAddresses();
			if(!Addresses.IsEmptyOrWithNulls() && Addresses.All(e => !Equals(e, IPAddress.Any)))
				Editor.SetDnsServers(Addresses.Select(e => e.ToString()).ToArray());

			if(raiseConnected)
				RaiseStateChanged(new ConnectionStateChanged(ConnectionState.Connected));

			_watcher.EnableRaisingEvents = true;
			Log.Debug("Dialing...");
		}

		private void OnDisconnected(object sender, RasConnectionEventArgs e) {
			// The watcher reports disconnects of any RAS connection, so only the one with the
			// stored handle is forwarded.
			if(e.Connection.Handle != _handle)
				return;

			Log.Debug($"{nameof(RasConnection)}.Disconnected");

			var Retval = new ConnectionStateChanged(ConnectionState.Disconnected) {
				DisconnectReason = DisconnectReason.Unknown,
				Message = $"{nameof(RasConnection)}.Disconnected"
			};
			RaiseStateChanged(Retval);
		}

		/// <summary>
		/// The name must be a string, or the cast throws. Returns null when no active connection
		/// for these entries is connected or every attach attempt throws.
		/// </summary>
		public static VpnConnector FindActiveConnection(object name) {
			string[] connections_names;
			using(var Vpn = new PhoneBook((string)name))
				connections_names = Vpn.GetEntries().Select(e => e.GetName()).ToArray();

			foreach(var Connection in RasConnection.GetActiveConnections().Where(e => connections_names.Contains(e.EntryName)).ToList()) {
				// A connection in a transitional state gets a single 200 ms wait, then its state
				// is read once more with no further retry.
				if(Connection.GetConnectionStatus().ConnectionState != RasConnectionState.Connected &&
						Connection.GetConnectionStatus().ConnectionState != RasConnectionState.Disconnected)
					Thread.Sleep(200);

				if(Connection.GetConnectionStatus().ConnectionState == RasConnectionState.Connected)
					try {
						return new VpnConnector((string)name, Connection);
					} catch(Exception) {
					}
			}
			return null;
		}

		/// <summary>
		/// Handlers are detached before Dispose so the dialer cannot call back afterwards; the ref
		/// parameter clears the caller's field.
		/// </summary>
		private void ReleaseDialer(ref RasDialer dialer) {
			if(dialer != null) {
				dialer.StateChanged -= OnDialerStateChanged;
				dialer.DialCompleted -= OnDialCompleted;
				dialer.Dispose();
				dialer = null;
			}
		}

		/// <summary>
		/// Matches by entry name, while IsOwnHandle matches the exact connection handle stored at
		/// attach time.
		/// </summary>
		private bool IsOwnEntry(RasConnection c) => c.EntryName == _entry.GetName();

		private bool IsOwnHandle(RasConnection c) => c.Handle == _handle;
	}
}
