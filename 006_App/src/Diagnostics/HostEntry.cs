/*
 * Holds a host name, an IP address, a label and a timestamp, each set and read on its own, and
 * joins all four into one text line.
 */
using System;
using System.Net;

namespace Diagnostics
{
	internal class HostEntry
	{
		private string hostName;
		private IPAddress ipAddress;
		private string label;
		private System.DateTime timestamp;
		
		public string GetHostName()
		{
			return hostName;
		}
		
		public void SetHostName(string value)
		{
			hostName = value;
		}
		
		public IPAddress IPAddress
		{
			get { return ipAddress; }
			set { ipAddress = value; }
		}
		
		public string GetLabel()
		{
			return label;
		}
		
		public void SetLabel(string value)
		{
			label = value;
		}
		
		public DateTime GetTimestamp()
		{
			return timestamp;
		}
		
		public void SetTimestamp(DateTime value)
		{
			timestamp = value;
		}
		
		/// <summary>Returns a string representation of the current object.</summary>
		/// <returns>Returns a string representation of the current object.</returns>
		public override string ToString()
		{
			// A null address becomes empty text, so host "web", no address and label "x" give "web
			// -  - x - " followed by the timestamp as year/month/day and 24-hour time.
			return GetHostName() + " - " + ((IPAddress != null) ? IPAddress.ToString() : null) + " - " + GetLabel() + " - " + GetTimestamp().ToString("yyyy/MM/dd HH:mm:ss");
		}
	}
}
