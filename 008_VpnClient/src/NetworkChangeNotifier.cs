/*
 * Turns the system's network availability and address change events into a single NetworkChanged
 * event, sent with this object as sender and empty args. Nothing is raised until
 * RegisterNetworkListeners runs, and each extra call subscribes again.
 */
using System;
using System.Net.NetworkInformation;

internal class NetworkChangeNotifier
{
	public event EventHandler NetworkChanged;

	public void RegisterNetworkListeners()
	{
		NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
		NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
	}

	private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
	{
		OnNetworkChanged();
	}

	private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
	{
		OnNetworkChanged();
	}

	private void OnNetworkChanged()
	{
		// A local copy keeps the call from hitting null if the last subscriber leaves between the
		// check and the call.
		var handler = NetworkChanged;
		if (handler != null)
		{
			handler(this, EventArgs.Empty);
		}
	}
}
