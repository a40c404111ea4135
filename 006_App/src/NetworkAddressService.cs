/*
 * Forwards ARP cache flushing and MAC address lookup to a wrapped INetwork, running each call
 * through ServiceMethod.Run. The wrapped instance is set once in the constructor, which rejects
 * null.
 */
using System;
using Calmedor.Common.Rpc;
using Calmedor.ComLib;

internal class NetworkAddressService : ChannelInfo, INetwork
{
	private readonly INetwork network;

	internal NetworkAddressService(INetwork	network_)
	{
		if (network_ == null)
		{
			throw new ArgumentNullException("network");
		}

		network = network_;
	}

	public void FlushArpCache()
	{
		ServiceMethod.Run(() =>
		              	{
		              		if (network != null)
		              		{
		              			network.FlushArpCache();
		              		}
		              	});
	}

	public string GetMacAddress()
	{
		// Stays empty unless the lambda assigns the wrapped result.
		var macAddress = string.Empty;
		ServiceMethod.Run(() =>
		              	{
		              		if (network != null)
		              		{
		              			macAddress = network.GetMacAddress();
		              		}
		              	});
		return macAddress;
	}
}
