/*
 * Holds one VPN connection's settings in private fields, each read and written through a Get/Set
 * pair that does no checks, so callers must validate values themselves.
 */
using System.Net;
using System.Security;
using Calmedor.ComLib;

namespace VpnClient.Configuration
{
	internal class VpnConnectionSettings
	{
		private string serverHost;

		private VpnProtocol protocol;

		/// <summary>
		/// Until set, this and the other reference fields are null and the enum fields hold their
		/// zero value.
		/// </summary>
		private IPAddress[] dnsServers;

		private IPAddress[] routeAddresses;

		private SplitTunnelMode splitTunnelMode;

		private IKEv2Configuration ikev2Config;

		public string GetServerHost()
		{
			return serverHost;
		}

		public void SetServerHost(string value)
		{
			serverHost = value;
		}

		public VpnProtocol GetProtocol()
		{
			return protocol;
		}

		public void SetProtocol(VpnProtocol value)
		{
			protocol = value;
		}

		public IPAddress[] GetDnsServers()
		{
			return dnsServers;
		}

		/// <summary>
		/// Keeps the caller's array itself, not a copy, so later edits to that array change these
		/// settings too.
		/// </summary>
		public void SetDnsServers(IPAddress[] value)
		{
			dnsServers = value;
		}

		public IPAddress[] GetRouteAddresses()
		{
			return routeAddresses;
		}

		public void SetRouteAddresses(IPAddress[] value)
		{
			routeAddresses = value;
		}

		public SplitTunnelMode GetSplitTunnelMode()
		{
			return splitTunnelMode;
		}

		public void SetSplitTunnelMode(SplitTunnelMode value)
		{
			splitTunnelMode = value;
		}

		public IKEv2Configuration GetIKEv2Config()
		{
			return ikev2Config;
		}

		public void SetIKEv2Config(IKEv2Configuration value)
		{
			ikev2Config = value;
		}
	}
}
