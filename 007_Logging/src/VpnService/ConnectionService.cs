/*
 * Serves one client session: each session gets its own connection from the shared service context,
 * and events from that connection and from shared context components are forwarded to the client's
 * callback channel. Client calls go to the connection, and failures are logged and turned into
 * faults. Connect and a soft Disconnect first push a forced state change to the client; if they
 * fail, they push the current state with an error reason. PrepareRasBook must succeed before
 * CheckForExistingRasConnections works. Dispose detaches the handlers, disconnects, closes the
 * callback and deletes hosts entries.
 */
using System;
using System.ServiceModel;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Helpers;
using Calmedor.VpnLib.Vpn;
using Calmedor.VpnLib.Vpn.Ras;

namespace VpnService
{
    /// <summary>
    /// PerSession gives each client its own instance, so the fields below belong to one client,
    /// while ServiceContext.Instance is shared by all sessions; Multiple lets calls within one
    /// session run concurrently.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.PerSession)]
    internal class ConnectionService : IConnection, IDisposable
    {
        /// <summary>
        /// Static, so one logger serves all sessions; its name strings come from the embedded table
        /// through LookupString.
        /// </summary>
        private static readonly Logger Log = new Logger(LookupString(1990), LookupString(242));

        private readonly Connection connection;

        private readonly IConnectionCallback callback;

        /// <summary>
        /// Stays null until PrepareRasBook succeeds; EnsureRasBookPrepared rejects calls that need
        /// it before then.
        /// </summary>
        private string rasBookPath;

        public ConnectionService()
        {
            // OperationContext.Current is read here, so the instance must be created within a
            // service operation of a duplex session.
            callback = OperationContext.Current.GetCallbackChannel<IConnectionCallback>();
            var instance = ServiceContext.Instance;
            connection = instance.CreateConnection();
            connection.StateChanged += OnStateChanged;
            connection.NetworkBlocked += OnNetworkBlocked;
            connection.TrafficUpdated += OnTrafficUpdated;
            // These three subscriptions are on shared objects that outlive the session; Dispose
            // removes them, otherwise those objects would keep calling this instance after its
            // channel is closed.
            instance.SoftEtherVpnUpdater.Updated += OnSoftEtherVpnUpdated;
            instance.HideFirewall.OnException += OnHideFirewallException;
            instance.ExternAdapterChangeHandler.ExternAdapterChanged += OnExternAdapterChanged;
        }

        private static string LookupString(int id)
        {
            return MEbUATSKOviMblZjU9G.EmbeddedResourceTable.s3KSsfBEyt(id);
        }

        private void OnExternAdapterChanged(object e, ExternAdapterChangeEventArgs o)
        {
            Try.Catch(delegate
            {
                callback.OnNetworkChange(o.NetworkChangeInfo);
                // Handled is set only after the callback returns, so
                // GetLastNonHandledNetworkChange will not hand out a change already delivered
                // here.
                o.Handled = true;
            });
        }

        private void OnHideFirewallException(object e, EventArgs o)
        {
            Try.Catch(delegate
            {
                callback.OnHideFirewallException();
            });
        }

        private void OnSoftEtherVpnUpdated(object e, string o)
        {
            Try.Catch(delegate
            {
                callback.SoftEtherVpnUpdated(o);
            });
        }

        private void OnTrafficUpdated(object e, TrafficInfo o)
        {
            Try.Catch(delegate
            {
                callback.TrafficUpdate(o);
            });
        }

        private void OnNetworkBlocked(object e, EventArgs o)
        {
            Try.Catch(delegate
            {
                callback.NetworkDisabled();
            });
        }

        private void OnStateChanged(object e, ConnectionStateChanged o)
        {
            Try.Catch(delegate
            {
                callback.ConnectionStateChanged(o);
            });
        }

        private void EnsureRasBookPrepared()
        {
            if (rasBookPath == null)
            {
                throw new InvalidOperationException("The RasBook was not prepared yet");
            }
        }

        /// <summary>
        /// Builds a forced state notification and sends it down the same path as connection events;
        /// for example RaiseStateChanged(Connecting) sends Connecting with reason User and force
        /// mode Force.
        /// </summary>
        private void RaiseStateChanged(ConnectionState e, DisconnectReason o = DisconnectReason.User)
        {
            var arg = new ConnectionStateChanged(e)
            {
                DisconnectReason = o,
                ForceMode = ConnectionStateForceMode.Force
            };
            OnStateChanged(this, arg);
        }

        public void EnableNetwork()
        {
            try
            {
                // Failures become a fault carrying the logged message.
                connection.FinalizeDisconnection();
            }
            catch (Exception e)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(Log, LookupString(1432), e, true);
            }
        }

        public void PrepareRasBook(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            try
            {
                RasHelper.PrepareRasBook(path);
            }
            catch (Exception e)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(Log, LookupString(1462), e, true);
            }
            // Stored only after RasHelper succeeds, so a failed preparation leaves any earlier
            // path in place.
            rasBookPath = path;
        }

        public void Connect(ConnectOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            // The client sees Connecting before the connect attempt starts.
            RaiseStateChanged(ConnectionState.Connecting);
            try
            {
                connection.Connect(options, rasBookPath);
            }
            catch (Exception e)
            {
                // On failure the client is told the state the connection actually reached, with
                // reason Error, so its view is not left at Connecting.
                RaiseStateChanged(GetCurrentConnectionState(), DisconnectReason.Error);
                // VpnConnectException is passed as not known and every other exception as known;
                // the flag goes to LogErrorAndRaiseFault.
                bool isKnown = !(e is VpnConnectException);
                throw ExceptionHelper.LogErrorAndRaiseFault(Log, "Error whilst trying to connect VPN", e, isKnown);
            }
        }

        public bool CheckForExistingRasConnections()
        {
            bool result;
            try
            {
                // Thrown inside the try, so an unprepared book also comes back to the client as a
                // logged fault.
                EnsureRasBookPrepared();
                result = connection.CheckForExistingRASConnection(rasBookPath);
            }
            catch (Exception e)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(Log, LookupString(1530), e, true);
            }
            return result;
        }

        public ConnectionState GetCurrentConnectionState()
        {
            ConnectionState state;
            try
            {
                state = connection.State;
            }
            catch (Exception innerException)
            {
                // Errors reading the state are logged and reported as Error instead of thrown, so
                // the failure paths in Connect and Disconnect can call this without raising a
                // second exception.
                Log.ErrorWithSentry(LookupString(1594), innerException, null, null);
                state = ConnectionState.Error;
            }
            return state;
        }

        public void Disconnect(bool hard)
        {
            // A hard disconnect skips the Disconnecting notification; a soft one announces it
            // first.
            bool flag = !hard;
            if (flag)
            {
                RaiseStateChanged(ConnectionState.Disconnecting);
            }
            try
            {
                connection.Disconnect(hard);
            }
            catch (Exception e)
            {
                // As in Connect, the real state goes out with reason Error before the fault.
                RaiseStateChanged(GetCurrentConnectionState(), DisconnectReason.Error);
                throw ExceptionHelper.LogErrorAndRaiseFault(Log, LookupString(1666), e, true);
            }
        }

        public void BeginUpdateSoftEtherVpn(string url, string hash)
        {
            try
            {
                // Any later Updated event from the shared updater reaches the client through
                // OnSoftEtherVpnUpdated.
                ServiceContext.Instance.SoftEtherVpnUpdater.BeginUpdate(url, hash);
            }
            catch (Exception e)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(Log, LookupString(1690), e, true);
            }
        }

        public NetworkChangeInfo GetLastNonHandledNetworkChange()
        {
            NetworkChangeInfo result;
            try
            {
                var instance = ServiceContext.Instance;
                // The shared handler keeps only its last change; if the cast fails, the exception
                // lands in the catch and the result is null.
                var externAdapterChangeEventArgs = (ExternAdapterChangeEventArgs)instance.ExternAdapterChangeHandler.LastChange;
                var flag = externAdapterChangeEventArgs != null;
                if (flag)
                {
                    var flag2 = !externAdapterChangeEventArgs.Handled;
                    if (flag2)
                    {
                        // Marking it handled means each change is returned at most once, whether
                        // by this poll or by OnExternAdapterChanged; a second call returns null.
                        externAdapterChangeEventArgs.Handled = true;
                        result = externAdapterChangeEventArgs.NetworkChangeInfo;
                        return result;
                    }
                }
                result = null;
            }
            catch (Exception innerException)
            {
                Log.ErrorWithSentry(LookupString(1740), innerException, null, null);
                result = null;
            }
            return result;
        }

        public void Dispose()
        {
            Log.Debug(LookupString(1822));
            // Handlers are removed before disconnecting, so state changes caused by the Disconnect
            // below are not sent to a client that is leaving.
            connection.StateChanged -= OnStateChanged;
            connection.NetworkBlocked -= OnNetworkBlocked;
            connection.TrafficUpdated -= OnTrafficUpdated;
            var instance = ServiceContext.Instance;
            instance.HideFirewall.OnException -= OnHideFirewallException;
            instance.ExternAdapterChangeHandler.ExternAdapterChanged -= OnExternAdapterChanged;
            instance.SoftEtherVpnUpdater.Updated -= OnSoftEtherVpnUpdated;
            try
            {
                // A soft disconnect followed by disposal; a failure in either is logged, and the
                // remaining cleanup still runs.
                connection.Disconnect(false);
                connection.Dispose();
            }
            catch (Exception innerException)
            {
                Log.ErrorWithSentry(LookupString(1850), innerException, null, null);
            }
            ((ICommunicationObject)callback).SafeClose();
            try
            {
                // Runs at the end of every session, in its own try so that a failure does not
                // escape Dispose.
                NetworkHelper.DeleteHostsEntries();
            }
            catch (Exception innerException2)
            {
                Log.Error("Error whilst trying to delete host entries", innerException2);
            }
        }
    }
}
