/*
 * A settings holder for a VPN connection. It groups the OpenVPN configuration, credentials, DNS
 * servers, excluded addresses and split-tunnel mode.
 */
using System.Net;
using Calmedor.ComLib;

namespace VpnConfiguration2
{
	/// <summary>
	/// The setters do no validation, and any property may be null.
	/// </summary>
	internal class VpnConfiguration
	{
		private OpenVpnConfiguration openVpnConfiguration;

		private NetworkCredential credentials;

		/// <summary>
		/// The getter returns the stored array itself, so a caller's change to its elements is
		/// visible here.
		/// </summary>
		private IPAddress[] dnsServers;

		private IPAddress[] excludedAddresses;

		private SplitTunnelMode splitTunnelMode;

		public OpenVpnConfiguration OpenVpnConfiguration
		{
			get { return openVpnConfiguration; }
			set { openVpnConfiguration = value; }
		}

		public NetworkCredential Credentials
		{
			get { return credentials; }
			set { credentials = value; }
		}

		public IPAddress[] DnsServers
		{
			get { return dnsServers; }
			set { dnsServers = value; }
		}

		public IPAddress[] ExcludedAddresses
		{
			get { return excludedAddresses; }
			set { excludedAddresses = value; }
		}

		public SplitTunnelMode SplitTunnelMode
		{
			get { return splitTunnelMode; }
			set { splitTunnelMode = value; }
		}
	}
}
