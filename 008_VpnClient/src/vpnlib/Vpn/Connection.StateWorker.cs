using System;
using System.Threading;

namespace Calmedor.VpnLib.Vpn
{
    public partial class Connection
    {
        /// <summary>
        /// The reconnect loop: Cancel starts it after a drop that the settings want reconnected, each drop
        /// during it wakes it for another dial, and Stop ends it (a connect that came up, or the user's
        /// disconnect).
        /// </summary>
        private partial class StateWorker
        {
            /// <summary>Cancels a wait that is still pending and starts a new one that dials at once.</summary>
            public void Cancel()
            {
                lock (syncRoot)
                {
                    cancellation?.Cancel();
                    cancellation?.Dispose();
                    cancellation = new CancellationTokenSource();
                    running = true;
                    readyEvent.Set();
                    StartWaiting();
                }
            }

            public void Stop()
            {
                lock (syncRoot)
                {
                    running = false;
                    cancellation?.Cancel();
                    readyEvent.Reset();
                }
            }

            private void WaitAndConnect(CancellationToken token)
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        readyEvent.Wait(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    readyEvent.Reset();
                    if (token.IsCancellationRequested)
                        return;

                    try
                    {
                        owner.ConnectCore();
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Reconnect attempt failed: " + ex.Message);
                    }
                }
            }
        }
    }
}
