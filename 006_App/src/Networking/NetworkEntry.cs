/*
 * Records one network entry: a device name, an IP address, a network label and a timestamp, stored
 * behind getter/setter methods and joined into a colon-separated string by ToString.
 */
using System;
using System.Net;

namespace Networking
{
	internal class NetworkEntry
	{
		private string deviceName;
		private string networkLabel;
		private DateTime timestamp;

		public string GetDeviceName()
		{
			return deviceName;
		}

		public void SetDeviceName(string value)
		{
			deviceName = value;
		}

		public IPAddress IPAddress { get; set; }

		public string GetNetworkLabel()
		{
			return networkLabel;
		}

		public void SetNetworkLabel(string value)
		{
			networkLabel = value;
		}

		public DateTime GetTimestamp()
		{
			return timestamp;
		}

		public void SetTimestamp(DateTime value)
		{
			timestamp = value;
		}

		public override string ToString()
		{
			// A null IPAddress gives an empty middle field, as in "pc::lab:<time>"; the timestamp
			// uses the round-trip "O" format.
			return GetDeviceName() + ":" +
			       (IPAddress == null ? "" : IPAddress.ToString()) + ":" + GetNetworkLabel() + ":" + GetTimestamp().ToString("O");
		}
	}
}
