/*
 * Samples two cumulative counters from a timestamp source on a long-running task and raises an
 * event with per-interval deltas and running totals. Start checks its arguments, builds the
 * monitor, launches MonitorLoop and hands the task back to the caller, logging the task if it
 * faults. MonitorLoop reads a first snapshot as its baseline. After each wait it reads another
 * snapshot and derives the update from it. Every snapshot read also raises the alive event.
 * Dispose cancels the shared token source, which cuts the wait short and ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Timing;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Resources;

namespace TrafficMonitoring
{
    internal class TrafficMonitor : IDisposable
    {
        /// <summary>
        /// Raised from the monitor task, not the caller's thread, once per interval with a newly
        /// built TrafficInfo.
        /// </summary>
        public event EventHandler<TrafficInfo> TrafficInfoUpdated;
        /// <summary>
        /// Raised at the start of every snapshot read, including the baseline read, on the monitor
        /// task.
        /// </summary>
        public event EventHandler TrafficMonitorAlive;

        readonly ILogger logger;
        readonly ITimestampSource timestampSource;
        readonly TrafficInfo trafficInfo;
        /// <summary>
        /// Pause between updates in milliseconds, passed to WaitHandle.WaitOne.
        /// </summary>
        readonly int interval;
        readonly CancellationTokenSource cancellationSource;

        /// <summary>
        /// Only the starting CurrentTrafficIn is copied from the parameters, and it is added to
        /// every reported inbound total.
        /// </summary>
        private TrafficMonitor(ITimestampSource source, TrafficMonitorParams monitorParams)
        {
            logger = LoggerFactory.Get(StringResources.GetString(11860));
            cancellationSource = new CancellationTokenSource();
            timestampSource = source;

            trafficInfo = new TrafficInfo
                         {
                                 CurrentTrafficIn = monitorParams.CurrentTrafficIn
                         };
            interval = monitorParams.Interval;
        }

        /// <summary>
        /// The returned monitor must be disposed to stop the loop. The out task completes when the
        /// loop returns.
        /// </summary>
        public static TrafficMonitor Start(ITimestampSource source, TrafficMonitorParams monitorParams, out Task task)
        {
            if (source == null)
            {
                throw new ArgumentNullException(StringResources.GetString(11892));
            }
            if (monitorParams == null)
            {
                throw new ArgumentNullException(StringResources.GetString(11910));
            }

            var monitor = new TrafficMonitor(source, monitorParams);

            monitor.logger.Debug(string.Format(StringResources.GetString(11918), monitorParams.Interval, monitorParams.CurrentTrafficIn));

            var monitorTask = Task.Factory.StartNew(monitor.MonitorLoop, TaskCreationOptions.LongRunning);
            // The continuation only logs the base exception. It does not rethrow, so the caller
            // sees a fault only by observing the out task.
            monitorTask.ContinueWith(o =>
            {
                if (o.IsFaulted)
                {
                    monitor.logger.ErrorWithSentry(StringResources.GetString(30144), o.Exception.GetBaseException());
                }
            });

            task = monitorTask;
            return monitor;
        }

        /// <summary>
        /// Returns false only when the token is cancelled before a read succeeds. Any exception
        /// from the source is swallowed and the read is retried after a pause of up to 200 ms,
        /// which ends early on cancellation.
        /// </summary>
        bool TryReadSnapshot(CancellationToken token, out TrafficSnapshot snapshot)
        {
            if (TrafficMonitorAlive != null)
            {
                // Copying the delegate into a local keeps an unsubscription between the null check
                // and the call from causing a null invocation.
                EventHandler metodo = TrafficMonitorAlive;
                if (metodo != null)
                    metodo(this, EventArgs.Empty);
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    snapshot = new TrafficSnapshot
                               {
                                   TrafficIn = (ulong)timestampSource.GetStartTicks(),
                                   TrafficOut = (ulong)timestampSource.GetEndTicks()
                               };
                    return true;
                }
                catch (Exception)
                {
                    Try.Catch(() => token.WaitHandle.WaitOne(200), false);
                }
            }

            snapshot = default(TrafficSnapshot);
            return false;
        }

        void MonitorLoop()
        {
            CancellationToken token;

            // Reading the token throws ObjectDisposedException if Dispose ran before the task
            // started, and the loop then simply exits.
            try
            {
                token = cancellationSource.Token;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            TrafficInfo baseline = trafficInfo;
            if (!TryReadSnapshot(token, out TrafficSnapshot snapshot))
            {
                return;
            }
            // The first raw counter values become the zero point, so later totals count only
            // traffic seen since the monitor started.
            baseline.AddedTrafficSinceLastUpdateIn = snapshot.TrafficIn;
            baseline.AddedTrafficSinceLastUpdateOut = snapshot.TrafficOut;

            ulong totalIn = 0;
            ulong totalOut = 0;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Waits the interval but returns at once when Dispose cancels the token. An
                    // exception here, such as a disposed handle, also ends the loop.
                    token.WaitHandle.WaitOne(interval);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    return;
                }

                TrafficInfo update = new TrafficInfo();
                if (!TryReadSnapshot(token, out snapshot))
                {
                    return;
                }
                ulong counterIn = snapshot.TrafficIn;
                ulong counterOut = snapshot.TrafficOut;
                // The delta is the new counter minus the baseline minus the total already
                // reported. For example, with a baseline of 1000, a counter of 1500 and a total of
                // 0, the delta is 500 and the total becomes 500. A next counter of 1800 gives a
                // delta of 300 and a total of 800.
                update.AddedTrafficSinceLastUpdateIn = counterIn - baseline.AddedTrafficSinceLastUpdateIn - totalIn;
                update.AddedTrafficSinceLastUpdateOut = counterOut - baseline.AddedTrafficSinceLastUpdateOut - totalOut;
                totalIn = counterIn - baseline.AddedTrafficSinceLastUpdateIn;
                totalOut = counterOut - baseline.AddedTrafficSinceLastUpdateOut;
                // Reported totals add the starting values, so with a starting inbound of 200 the
                // totals above would be reported as 700 and then 1000.
                update.CurrentTrafficIn = totalIn + baseline.CurrentTrafficIn;
                update.CurrentTrafficOut = totalOut + baseline.CurrentTrafficOut;

                if (TrafficInfoUpdated != null)
                {
                    EventHandler<TrafficInfo> metodo = TrafficInfoUpdated;
                    if (metodo != null)
                        metodo(this, update);
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// Cancelling before disposing lets the loop observe cancellation. On a repeated call, the
        /// catch around Cancel absorbs the ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool managedResources)
        {
            if (managedResources)
            {
                try
                {
                    cancellationSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // nothing to do
                }
                cancellationSource.Dispose();
            }
        }

        /// <summary>
        /// Raw counter pair read from the timestamp source and cast to unsigned values.
        /// </summary>
        struct TrafficSnapshot
        {
            public ulong TrafficIn { get; set; }
            public ulong TrafficOut { get; set; }
        }
    }
}
