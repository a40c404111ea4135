using System.Runtime.Serialization;

namespace Calmedor.ComLib
{
    [DataContract]
    public class IKEv2Configuration
    {
        /// <summary>
        /// Use UDP port 1701 for IKEv2 packets.
        /// </summary>
        [DataMember]
        public bool DisableStealthMode { get; set; }

        /// <summary>
        /// Custom IKE_SA Port. Must be -1 to use default port or a valid port number.
        /// </summary>
        [DataMember]
        public int IKE_SA_Port { get; set; }

        /// <summary>
        /// Custom IPsec_SA Port. Must be -1 to use default port or a valid port number.
        /// </summary>
        [DataMember]
        public int IPSec_SA_Port { get; set; }
    }
}
