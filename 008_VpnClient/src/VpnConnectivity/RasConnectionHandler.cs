/*
 * Manages one RAS VPN connection. Connect dials under a lock, and dialer state events either retry
 * the dial or report a disconnect. CompleteConnection registers the network adapter, applies DNS
 * and optional split-tunnel routes, then may report Connected. A RasConnectionWatcher reports a
 * drop of the connection whose handle matches _Handle, but only after CompleteConnection switches
 * its events on. State changes are passed to XD9im6CbP7.
 */
using DotRas;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Calmedor.VpnLib.Vpn.Ras;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Connections2;
using NativeInterop;
using NetworkAdapters;
using VpnClient.Configuration;
using VpnConnectionSetup;
using VpnContext;

namespace VpnConnectivity
{
    partial class RasConnectionHandler : VpnConnectionBase
    {
        #region Private Members

        /// <summary>
        /// The handle of the established RAS connection
        /// </summary>
        private RasHandle _Handle;

        /// <summary>
        /// Sees disconnects of RAS connections; its events stay off until a connection completes.
        /// </summary>
        private readonly RasConnectionWatcher _RasConnectionWatcher;

        /// <summary>
        /// The dialer of the current connection attempt
        /// </summary>
        private RasDialer _RasDialer;

        /// <summary>
        /// The phonebook entry of the connection
        /// </summary>
        private RasEntryWrapper _Entry;

        /// <summary>
        /// Taken by Connect so that dial attempts run one at a time.
        /// </summary>
        private readonly object _HandleLock;
        private readonly VpnConnectionSettings _Settings;
        /// <summary>
        /// When this is not its default value, error 809 with dialer credentials triggers a retry
        /// instead of a disconnect report.
        /// </summary>
        private ReconnectState _ReconnectState;

        /// <summary>
        /// Returns a handler for the first active connection whose entry name starts with
        /// RasHelper.FjZVKRpuc2 and which is Connected, or null if there is none.
        /// </summary>
        public static RasConnectionHandler FindConnection(object c)
        {
            foreach (RasConnection conn in RasConnection.GetActiveConnections().Where(conn => conn.EntryName.StartsWith(RasHelper.FjZVKRpuc2)).ToList())
            {
                RasConnectionState state = conn.GetConnectionStatus().ConnectionState;

                // A connection in a transitional state gets one 200 ms wait and one re-read; if it
                // is still not Connected, it is skipped.
                if (state != RasConnectionState.Connected && state != RasConnectionState.Disconnected)
                    Thread.Sleep(200);

                state = conn.GetConnectionStatus().ConnectionState;

                if (state == RasConnectionState.Connected)
                {
                    try
                    {
                        // If the cast or the constructor throws, this connection is skipped and
                        // the search moves on to the next one.
                        return new RasConnectionHandler(conn.PhoneBookPath, conn, (IVpnEnvironment)c);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Properties

        public override VpnProtocol Protocol
        {
            get { return _Settings.GetProtocol(); }
        }

        #endregion

        #region Initialization

        private void InitializeWatcher()
        {
            // Events stay off so the watcher reports nothing while dialing; CompleteConnection
            // turns them on.
            this._RasConnectionWatcher.EnableRaisingEvents = false;
            this._RasConnectionWatcher.Disconnected += OnWatcherDisconnected;
        }
        #endregion

        #region Events

        private void OnWatcherDisconnected(object sender, RasConnectionEventArgs e)
        {
            // The watcher sees all RAS connections, so only a drop of the one held in _Handle is
            // reported, always with an Unknown reason.
            if (e.Connection.Handle == _Handle)
            {
                GetLogger().Debug("Vpn connection terminated");

                ConnectionStateChanged state = new ConnectionStateChanged(ConnectionState.Disconnected)
                {
                    DisconnectReason = DisconnectReason.Unknown
                };

                state.Message = "Vpn connection terminated";
                XD9im6CbP7(state);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handles the state changes of the RAS dialer.
        /// </summary>
        private void OnDialerStateChanged(object sender, StateChangedEventArgs e)
        {
            NetworkCredential credentials = null;

            GetLogger().Debug(string.Format("({0})", e.State));

            // A zero error code ends handling after the debug log; only failures go further.
            if (e.ErrorCode == 0)
                return;

            GetLogger().Warn(string.Format("{0} ({1})", e.ErrorMessage, e.ErrorCode));

            credentials = _RasDialer != null ? _RasDialer.Credentials : null;

            // For 809 the dial is retried with the dialer's own credentials, passing true to
            // DoConnect; 809 without credentials or without a reconnect state falls through to a
            // disconnect.
            if (e.ErrorCode == 809 && _ReconnectState != default(ReconnectState) && credentials != null)
            {
                DoConnect(_RasDialer.Credentials, true);
                return;
            }

            // Any other failure calls HideFirewall.k7P7ChZO7a and reports Disconnected with the
            // dialer's message; 691 maps to AuthenticationFailed and every other code to Unknown.
            Connection.HideFirewall.k7P7ChZO7a(null, null);

            ConnectionStateChanged state = new ConnectionStateChanged(ConnectionState.Disconnected)
            {
                DisconnectReason = (e.ErrorCode == 691 ? DisconnectReason.AuthenticationFailed : DisconnectReason.Unknown)
            };

            state.Message = e.ErrorMessage;
            XD9im6CbP7(state);
        }

        private void CompleteConnection(bool raiseConnected, RasConnection connection)
        {
            NetworkAdapter adapter;
            // The adapter takes the device name and the phonebook entry name, then gets the
            // entry's IPv4 and IPv6 DNS addresses.
            Connection.NetworkAdapters.jagXmMNlpr(adapter = new NetworkAdapter(connection.Device.Name, _Entry.GetEntryName()));
            adapter.EI2BSSBjmI(_Entry.GetDnsAddresses(), IpVersion.IPv4);
            adapter.EI2BSSBjmI(_Entry.GetIPv6DnsAddresses(), IpVersion.IPv6);

            if (_Settings.GetSplitTunnelMode() != default(SplitTunnelMode))
            {
                adapter.Crhiv8y82w();
                uint metric = adapter.JocieOmpTd();
                IPAddress halfMask = new IPAddress(new byte[4] { 128, 0, 0, 0 });

                try
                {
                    NativeHelpers.AddRoute(IPAddress.Any, halfMask, (int)metric, null);
                    NativeHelpers.AddRoute(halfMask, halfMask, (int)metric, null);
                }
                catch (Exception ex)
                {
                    // A route failure is logged and does not stop completion.
                    GetLogger().ErrorWithSentry("set table entry failed", ex);
                }
            }

            if (raiseConnected)
                XD9im6CbP7(new ConnectionStateChanged(ConnectionState.Connected));

            // Watcher events start only here, after the adapter and routes are set.
            this._RasConnectionWatcher.EnableRaisingEvents = true;
            GetLogger().Debug("Vpn connection established");
        }

        /// <summary>
        /// Starts the dial up procedure with the given credentials.
        /// </summary>
        /// <param name="credentials">The credentials to use for the connection</param>
        public void Connect(NetworkCredential credentials)
        {
            lock (_HandleLock)
            {
                // Passes false here; the error-809 retry path passes true.
                DoConnect(credentials, false);
            }
        }

        private void ReleaseDialer(ref RasDialer dialer)
        {
            RasDialer current = dialer;

            if (current == null)
                return;

            // Handlers are detached before Dispose so the dialer no longer calls back, and the ref
            // parameter also clears the caller's variable.
            current.DialCompleted -= DR7wKPZGwU;
            current.StateChanged -= OnDialerStateChanged;
            current.Dispose();
            dialer = null;
        }
        #endregion
    }
}
