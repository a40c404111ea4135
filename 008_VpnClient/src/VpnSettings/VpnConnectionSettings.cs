/*
 * A mutable holder for VPN connection settings: an OpenVpnConfiguration, server name, credential,
 * DNS server and route address arrays, and a split-tunnel mode. Each is a plain get/set over a
 * private field with no validation. Unset reference members stay null, and SplitTunnelMode keeps
 * its enum default.
 */
using System.Net;
using Calmedor.ComLib;

namespace VpnSettings
{
    internal class VpnConnectionSettings
    {
        private OpenVpnConfiguration _configuration;
        private string _serverName;
        private NetworkCredential _credential;
        private IPAddress[] _dnsServers;
        private IPAddress[] _includedRoutes;
        private SplitTunnelMode _splitTunnelMode;

        public OpenVpnConfiguration Configuration
        {
            get { return _configuration; }
            set { _configuration = value; }
        }

        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        public NetworkCredential Credential
        {
            get { return _credential; }
            set { _credential = value; }
        }

        /// <summary>
        /// The getter returns the stored array itself, so a caller that changes its elements
        /// changes these settings too.
        /// </summary>
        public IPAddress[] DnsServers
        {
            get { return _dnsServers; }
            set { _dnsServers = value; }
        }

        public IPAddress[] IncludedRoutes
        {
            get { return _includedRoutes; }
            set { _includedRoutes = value; }
        }

        public SplitTunnelMode SplitTunnelMode
        {
            get { return _splitTunnelMode; }
            set { _splitTunnelMode = value; }
        }
    }
}
