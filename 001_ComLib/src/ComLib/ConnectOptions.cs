/*
 * Carries everything one connect request needs across the WCF data contract: the protocol, the
 * server and the credentials, optional DNS overrides and optional per-protocol settings blocks.
 * The class has no logic, so a caller fills it and passes it to IConnection.Connect.
 */
using System.Net;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Calmedor.ComLib
{
    [DataContract]
    public class ConnectOptions
    {
        /// <summary>
        /// Auto is -1 in VpnProtocol, so a field that is never set holds 0, which is Ikev2, not
        /// Auto.
        /// </summary>
        [DataMember]
        public VpnProtocol Protocol { get; set; }

        /// <summary>The exit server of a multihop route; null for a single server.</summary>
        [DataMember]
        public string ExitServer { get; set; }

        [DataMember]
        public ServerIpVersionType ServerIpVersion { get; set; }

        [DataMember]
        public string AccessToken { get; set; }

        [DataMember]
        [NotNull]
        public string Server { get; set; }

        [DataMember]
        [NotNull]
        public string Username { get; set; }

        [DataMember]
        [NotNull]
        public string Password { get; set; }

        /// <summary>
        /// Both DNS arrays are marked CanBeNull, so a reader must allow for null as well as empty.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public IPAddress[] DnsAddresses { get; set; }
        [DataMember]
        [CanBeNull]
        public IPAddress[] DnsAddressesV6 { get; set; }

        [DataMember]
        [CanBeNull]
        public SafeDns SafeDns { get; set; }

        /// <summary>
        /// Each protocol block is optional and may arrive as null.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public OpenVpnConfiguration OpenVpnConfiguration { get; set; }

        [DataMember]
        [CanBeNull]
        public SoftEtherVpnConfiguration SoftEtherVpnConfiguration { get; set; }

        [DataMember]
        [CanBeNull]
        public IKEv2Configuration IKEv2Configuration { get; set; }
    }
}
