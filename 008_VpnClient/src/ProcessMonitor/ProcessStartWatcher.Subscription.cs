using System;
using System.Management;

namespace ProcessMonitor
{
	/// <summary>
	/// The piece of the watcher that subscribes to WMI: a change of the watched adapter's Win32_NetworkAdapter
	/// instance arrives at OnNetworkStateChanged.
	/// </summary>
	internal partial class ProcessStartWatcher
	{
		public void Start()
		{
			lock (@lock)
			{
				if (watcher != null)
					return;
				state = string.Format("SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_NetworkAdapter' AND TargetInstance.InterfaceIndex = {0}", vpnServiceHelper.GetInterfaceIndex());
				watcher = new ManagementEventWatcher(new WqlEventQuery((string)state));
				watcher.EventArrived += OnNetworkStateChanged;
				watcher.Start();
			}
		}

		private void DisposeCore()
		{
			lock (@lock)
			{
				if (watcher == null)
					return;
				StopListening();
				watcher = null;
			}
		}
	}
}
