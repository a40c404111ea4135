/*
 * Hosts one client session of a duplex WCF service that drives a VPN connection and reports its
 * events back to that client. The constructor takes the session's callback channel, a service
 * context from ServiceContextRegistry and a connection created by that context, then subscribes to
 * the connection's and the context's events; each handler forwards to the callback inside
 * Try.Catch. Operations are mostly thin wrappers that log and turn exceptions into faults.
 * PrepareRasBook must succeed before CheckForExistingRasConnections, and Dispose undoes the
 * subscriptions, disconnects, closes the callback and deletes the RAS book file.
 */
namespace VpnServiceHost
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Calmedor.ComLib;
    using Calmedor.Common;
    using Calmedor.Common.Logging;
    using Calmedor.Common.Rpc;
    using Calmedor.VpnLib;
    using Calmedor.VpnLib.Vpn;
    using Calmedor.VpnLib.Vpn.Ras;
    using Lifecycle;
    using ServiceContextCache;

    /// <summary>
    /// PerSession gives each client session its own instance and connection; Multiple lets calls
    /// overlap, and ConnectCore also runs on a pool thread, so handlers and operations may run
    /// concurrently.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class VpnConnectionService : DisposableService, IConnection
    {
        /// <summary>
        /// Set once in the constructor and cast to Connection at each use.
        /// </summary>
        private readonly object connection;

        private readonly object callback;

        /// <summary>
        /// Stays null until PrepareRasBook succeeds; holds the temp file path that Dispose deletes.
        /// </summary>
        private object rasBookPath;

        private readonly ServiceContext serviceContext;

        /// <summary>
        /// Each client session drives its own connection of the calling user's context, and hears its events.
        /// </summary>
        public VpnConnectionService()
            : base(nameof(VpnConnectionService))
        {
            // OperationContext.Current is read while the session instance is created; the channel
            // is kept so events raised later on other threads can still reach this client.
            callback = OperationContext.Current.GetCallbackChannel<IConnectionCallback>();
            // The context also supplies the firewall, adapter-change handler and updater whose
            // events are subscribed below; Dispose removes each of these subscriptions.
            serviceContext = ServiceContextRegistry.GetOrCreateContext(null, out _);
            var vpnConnection = serviceContext.CreateConnection();
            vpnConnection.StateChanged += OnConnectionStateChanged;
            vpnConnection.NetworkBlocked += OnNetworkBlocked;
            vpnConnection.TrafficUpdated += OnTrafficUpdated;
            connection = vpnConnection;
            serviceContext.HideFirewall.OnException += OnHideFirewallException;
            serviceContext.ExternAdapterChangeHandler.ExternAdapterChanged += OnExternAdapterChanged;
            serviceContext.SoftEtherVpnUpdater.Updated += OnSoftEtherVpnUpdated;
        }

        private void OnExternAdapterChanged(object sender, ExternAdapterChangeEventArgs args)
        {
            Try.Catch(delegate
            {
                ((IConnectionCallback)callback).OnNetworkChange(args.NetworkChangeInfo);
                // Handled is set only after the callback returns, so a change whose delivery
                // throws stays pending for GetLastNonHandledNetworkChange to return.
                args.Handled = true;
            });
        }

        private void OnHideFirewallException(object sender, EventArgs args)
        {
            Try.Catch(NotifyHideFirewallException);
        }

        private void OnSoftEtherVpnUpdated(object sender, string version)
        {
            Try.Catch(delegate
            {
                ((IConnectionCallback)callback).SoftEtherVpnUpdated(version);
            });
        }

        private void OnTrafficUpdated(object sender, TrafficInfo traffic)
        {
            Try.Catch(delegate
            {
                ((IConnectionCallback)callback).TrafficUpdate(traffic);
            });
        }

        private void OnNetworkBlocked(object sender, EventArgs args)
        {
            Try.Catch(NotifyNetworkDisabled);
        }

        private void OnConnectionStateChanged(object sender, ConnectionStateChanged stateChange)
        {
            Try.Catch(delegate
            {
                ((IConnectionCallback)callback).ConnectionStateChanged(stateChange);
            });
        }

        /// <summary>
        /// Guards operations that need the RAS book path; PrepareRasBook is the only code that sets
        /// it.
        /// </summary>
        private void EnsureRasBookPrepared()
        {
            if (rasBookPath == null)
            {
                throw new InvalidOperationException(Resources.GetString(1452));
            }
        }

        /// <summary>
        /// Reports a state the service decides itself rather than one raised by the connection;
        /// reason defaults to Normal, for example when Connect reports Connecting.
        /// </summary>
        private void RaiseConnectionState(ConnectionState state, DisconnectReason reason = DisconnectReason.Normal)
        {
            ConnectionStateChanged connectionStateChanged = new ConnectionStateChanged(state)
            {
                DisconnectReason = reason
            };

            // Every locally raised state carries this mode; it goes to the client through the same
            // handler as connection-raised states.
            connectionStateChanged.ForceMode = ConnectionStateForceMode.DontCheckDisconnect;
            OnConnectionStateChanged(this, connectionStateChanged);
        }

        public void EnableNetwork()
        {
            try
            {
                ((Connection)connection).FinalizeDisconnection();
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), Resources.GetString(1508), ex, true);
            }
        }

        public void PrepareRasBook()
        {
            // Cleared when creating the temp file fails, because that error is already logged with
            // its own message and the outer handler should not log it again.
            bool logFault = true;
            try
            {
                string path;
                try
                {
                    path = Path.GetTempFileName();
                }
                catch (Exception ex)
                {
                    GetLogger().Error(Resources.GetString(1538), ex);
                    logFault = false;
                    throw;
                }

                RasHelper.PrepareRasBook(path);
                // Assigned only after the book is prepared, so a failure leaves rasBookPath as it
                // was.
                rasBookPath = path;
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), Resources.GetString(1622), ex, logFault);
            }
        }

        public IPAddress RemoteAddress()
        {
            return ((Connection)connection).RemoteAddress;
        }

        public void Connect(ConnectOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(Resources.GetString(1654));
            }

            // The client sees Connecting immediately; the connect itself runs in the background
            // and the call returns without waiting for it.
            RaiseConnectionState(ConnectionState.Connecting);
            // The task is discarded, so ConnectCore must handle its own exceptions; it reports
            // them through the state callback instead of to the caller.
            _ = Task.Run(() => ConnectCore(options));
        }

        private void ConnectCore(ConnectOptions options)
        {
            try
            {
                ((Connection)connection).Connect(options, (string)rasBookPath);
            }
            catch (Exception ex)
            {
                // The state is read back from the connection and sent with reason Error, so the
                // client learns the attempt failed.
                RaiseConnectionState(GetCurrentConnectionState(), DisconnectReason.Error);
                string detail = Resources.GetString(2548);
                string message = Resources.GetString(2566) + detail;
                // VpnConnectException goes through plain Error logging; any other exception type
                // goes through ErrorWithSentry.
                if (ex is VpnConnectException)
                {
                    GetLogger().Error(message, ex);
                }
                else
                {
                    GetLogger().ErrorWithSentry(message, ex);
                }
            }
        }

        public bool CheckForExistingRasConnections()
        {
            try
            {
                EnsureRasBookPrepared();
                // Checks against the prepared book file, which is why the guard runs first.
                return ((Connection)connection).CheckForExistingRASConnection((string)rasBookPath);
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), Resources.GetString(1672), ex, true);
            }
        }

        public ConnectionState GetCurrentConnectionState()
        {
            try
            {
                return ((Connection)connection).State;
            }
            catch (Exception ex)
            {
                GetLogger().ErrorWithSentry(Resources.GetString(1736), ex);
                // Logs instead of throwing and falls back to Disconnected, so error paths in
                // ConnectCore and Disconnect can call this without a second exception.
                return ConnectionState.Disconnected;
            }
        }

        public void Disconnect(bool hard)
        {
            // A soft disconnect announces DisconnectionInitiated before the call; a hard one
            // reports nothing up front.
            if (!hard)
            {
                RaiseConnectionState(ConnectionState.DisconnectionInitiated);
            }

            try
            {
                ((Connection)connection).Disconnect(hard);
            }
            catch (Exception ex)
            {
                // Resends the connection's current state with reason Error before faulting, so the
                // client does not stay on DisconnectionInitiated.
                RaiseConnectionState(GetCurrentConnectionState(), DisconnectReason.Error);
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), Resources.GetString(1808), ex, true);
            }
        }

        public void BeginUpdateSoftEtherVpn(string url, string hash)
        {
            try
            {
                serviceContext.SoftEtherVpnUpdater.BeginUpdate(url, hash);
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), Resources.GetString(1832), ex, true);
            }
        }

        /// <summary>
        /// The network the machine is connected through, as the last adapter change reported it.
        /// </summary>
        public ConnectionInfo GetConnectionInfo()
        {
            try
            {
                // With no recorded change, or no network info in it, WifiInfo is null instead of
                // an exception.
                return new ConnectionInfo { WifiInfo = serviceContext.ExternAdapterChangeHandler.LastChange?.NetworkChangeInfo?.WifiInfo };
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), nameof(GetConnectionInfo), ex, true);
            }
        }

        public NetworkChangeInfo GetLastNonHandledNetworkChange()
        {
            try
            {
                ExternAdapterChangeEventArgs lastChange = serviceContext.ExternAdapterChangeHandler.LastChange;
                // LastChange comes from the service context, so one session delivering or
                // returning it marks it handled for every holder of that context.
                if (lastChange is null || lastChange.Handled)
                {
                    return null;
                }

                // Marked before returning, so each change is handed out at most once; a second
                // call returns null.
                lastChange.Handled = true;
                return lastChange.NetworkChangeInfo;
            }
            catch (Exception ex)
            {
                GetLogger().ErrorWithSentry(Resources.GetString(1882), ex);
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Handlers are removed before the disconnect below, so state changes raised while
            // disconnecting are not forwarded to a callback channel that is about to close.
            if (disposing)
            {
                ((Connection)connection).StateChanged -= OnConnectionStateChanged;
                ((Connection)connection).NetworkBlocked -= OnNetworkBlocked;
                ((Connection)connection).TrafficUpdated -= OnTrafficUpdated;
                serviceContext.HideFirewall.OnException -= OnHideFirewallException;
                serviceContext.ExternAdapterChangeHandler.ExternAdapterChanged -= OnExternAdapterChanged;
                serviceContext.SoftEtherVpnUpdater.Updated -= OnSoftEtherVpnUpdated;
                // A failing disconnect or dispose is logged and not rethrown, so the callback is
                // still closed and the file still deleted.
                try
                {
                    ((Connection)connection).Disconnect(false);
                    ((Connection)connection).Dispose();
                }
                catch (Exception ex)
                {
                    GetLogger().ErrorWithSentry(Resources.GetString(1964), ex);
                }

                CommunicationObjectExtensions.SafeClose((ICommunicationObject)callback);
                IOHelper.SafeDelete((string)rasBookPath);
            }

            base.Dispose(disposing);
        }

        private IPAddress[] ResolveAddresses(string host, AddressFamily family)
        {
            // Asks the client to resolve the host; if the callback throws, the result is an empty
            // array.
            return Try.Catch(() => ((IConnectionCallback)callback).ApiResolve(host, family), new IPAddress[0]);
        }

        private void NotifyHideFirewallException()
        {
            ((IConnectionCallback)callback).OnHideFirewallException();
        }

        private void NotifyNetworkDisabled()
        {
            ((IConnectionCallback)callback).NetworkDisabled();
        }
    }
}
