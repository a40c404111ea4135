/*
 * Raises ProcessStarted when a WMI event reports a network connection status other than 2, and
 * logs and swallows any failure to read that status. Subscribers are added and removed without
 * locks, and StopListening detaches the handler before it stops and disposes the watcher.
 */
using System;
using System.Management;
using Calmedor.Common.Logging;
using Calmedor.Common;
using AdapterInfo;

namespace ProcessMonitor
{
	internal partial class ProcessStartWatcher : IDisposable
	{
		private readonly ILogger logger;

		private ManagementEventWatcher watcher;

		private object state;

		private readonly INetworkAdapterInfo vpnServiceHelper;

		private readonly object @lock = new object();

		private EventHandler processStarted;

		public event EventHandler ProcessStarted
		{
			add
			{
				// Lock-free add: the handler is combined onto a snapshot, and the loop retries if
				// another thread replaced the delegate before CompareExchange ran.
				EventHandler current = processStarted;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler combined = (EventHandler)Delegate.Combine(previous, value);
					current = System.Threading.Interlocked.CompareExchange(ref processStarted, combined, previous);
				}
				while ((object)current != previous);
			}
			remove
			{
				EventHandler current = processStarted;
				EventHandler previous;
				do
				{
					previous = current;
					// Uses the same retry loop as add; removing a handler that was never added
					// leaves the delegate unchanged.
					EventHandler remaining = (EventHandler)Delegate.Remove(previous, value);
					current = System.Threading.Interlocked.CompareExchange(ref processStarted, remaining, previous);
				}
				while ((object)current != previous);
			}
		}

		public ProcessStartWatcher(INetworkAdapterInfo vpnServiceHelper)
		{
			logger = LoggerFactory.Get("vpnlib");
			this.vpnServiceHelper = vpnServiceHelper ?? throw new ArgumentNullException("vpnServiceHelper");
		}

		public void Dispose()
		{
			DisposeCore();
		}

		private void OnNetworkStateChanged(object sender, EventArrivedEventArgs e)
		{
			try
			{
				// A failed lookup or cast throws here and is caught below, so that notification
				// raises no event.
				ushort result = Convert.ToUInt16(((ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value)["NetConnectionStatus"]);
				// Status 2 (connected) is ignored; every other status raises ProcessStarted.
				if (result == 2)
				{
					return;
				}
			}
			catch (Exception ex)
			{
				logger.ErrorWithSentry("OnNetworkStateChanged", ex);
				return;
			}
			// Copying the field first means a concurrent remove cannot null it between the check
			// and the call.
			EventHandler eventHandler = processStarted;
			eventHandler?.Invoke(this, EventArgs.Empty);
		}

		private void StopListening()
		{
			// The handler is detached before Stop and Dispose, so this instance no longer receives
			// events from the watcher.
			watcher.EventArrived -= OnNetworkStateChanged;
			watcher.Stop();
			watcher.Dispose();
		}
	}
}
