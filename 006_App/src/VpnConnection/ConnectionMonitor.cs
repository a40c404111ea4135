/*
 * Watches a VPN client and disconnects it when the tunnel is reported inactive while the state is
 * still Connected and the firewall is off. Start subscribes to state changes. A fresh Connected
 * event (default protocol, not reconnecting) starts a background polling loop with its own
 * cancellation source, stored in a field. The next qualifying Connected or any Disconnected event
 * cancels that loop. Each round makes up to three checks two seconds apart and then pauses one
 * second.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.ConnectionEvents;
using App.Firewall;
using App.VpnClient;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;

namespace VpnConnection
{
    class ConnectionMonitor
    {
        readonly ILogger logger;

        readonly IVpnClient connection;
        readonly IFirewallStatus firewall;

        public ConnectionMonitor(IVpnClient connection, IFirewallStatus firewall)
        {
            logger = LoggerFactory.Get("Connection State Log");

            if (connection == null)
                throw new ArgumentNullException("connection");

            this.connection = connection;

            if (firewall == null)
                throw new ArgumentNullException("connectManager");

            this.firewall = firewall;
        }

        /// <summary>
        /// Attaches the monitor to the connection state change event.
        /// </summary>
        public void Start()
        {
            connection.ConnectionStateChanged += Connection_ConnectionStateChanged;
        }

        #region Logging
        /// <summary>
        /// Polls until the token is cancelled. Example: the tunnel is down on all three attempts,
        /// so each attempt waits 2000 ms, and after about 6 s tunnelLost is true and Disconnect
        /// runs.
        /// </summary>
        private void LogTask(CancellationTokenSource cts)
        {
            CancellationToken token;

            try
            {
                // Reading Token from a disposed source throws ObjectDisposedException, and the
                // loop then ends without polling.
                token = cts.Token;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            while (!token.IsCancellationRequested)
            {
                bool tunnelLost = false;

                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (connection.IsTunnelActive() || connection.GetConnectionState() != ConnectionState.Connected)
                    {
                        tunnelLost = false;
                        break;
                    }

                    // An active firewall ends the checks early but keeps tunnelLost from the
                    // previous attempt, which is why the firewall is read again before
                    // disconnecting.
                    if (firewall.IsFirewallActive())
                        break;

                    tunnelLost = true;

                    try
                    {
                        // The wait returns as soon as the token is cancelled, so stopping does not
                        // take the full two seconds.
                        token.WaitHandle.WaitOne(2000);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }

                // Cancellation or a firewall that became active during the waits prevents the
                // disconnect.
                if (tunnelLost && !token.IsCancellationRequested && !firewall.IsFirewallActive())
                {
                    logger.Info("waiting for init script to end before disconnect...");
                    connection.Disconnect(true);
                }

                try
                {
                    token.WaitHandle.WaitOne(1000);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Holds the source of the loop started last. It is null before the first qualifying
        /// Connected event.
        /// </summary>
        private CancellationTokenSource logCancellationTokenSource;

        private void Connection_ConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            var state = e.GetState();

            if (state == ConnectionState.Disconnected)
            {
                logCancellationTokenSource.CancelSafe();
            }
            else if (state == ConnectionState.Connected &&
                connection.GetProtocol() == default(VpnProtocol) &&
                !e.GetReconnecting())
            {
                // Cancels the older loop before the field is replaced, so two loops do not poll
                // and disconnect the same client.
                logCancellationTokenSource.CancelSafe();

                var cts = new CancellationTokenSource();
                logCancellationTokenSource = cts;
                // The task captures the local cts rather than the field, so each loop keeps its
                // own token after the field changes.
                Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            logger.Debug(ResourceLoader.StringResources.GetString(19488));
                            LogTask(cts);
                        }
                        finally
                        {
                            logger.Debug(ResourceLoader.StringResources.GetString(19560));
                        }
                    })
                    .ContinueWith((t) =>
                    {
                        // ContinueWith without options also runs after a fault or cancellation, so
                        // the source is disposed once the loop has ended in any way.
                        cts.Dispose();
                    });
            }
        }
        #endregion
    }
}
