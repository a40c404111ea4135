/*
 * Carries SoftEther-specific connect settings inside ConnectOptions: connection count and
 * interval, half-connection and UDP acceleration switches, a management password and a server
 * certificate.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Calmedor.ComLib
{
    [DataContract]
    public class SoftEtherVpnConfiguration
    {
        /// <summary>
        /// Nullable, so the sender can omit the process id.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public int? UiHelperProcessId { get; set; }

        [DataMember]
        public uint MaxConnection { get; set; }

        [DataMember]
        public uint AdditionalConnectionInterval { get; set; }

        [DataMember]
        public bool HalfConnection { get; set; }

        [DataMember]
        public bool DisableUdpAcceleration { get; set; }

        [DataMember]
        public string ManagementPassword { get; set; }

        [DataMember]
        public string ServerCertificate { get; set; }
    }
}
