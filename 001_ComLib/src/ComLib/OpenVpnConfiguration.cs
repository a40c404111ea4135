using System;
using System.Runtime.Serialization;

namespace Calmedor.ComLib
{
    /// <summary>
    /// Options for the OpenVPN tunnel only.
    /// </summary>
    [DataContract]
    public class OpenVpnConfiguration
    {
        [DataMember]
        public bool ChooseRandomPort { get; set; }

        /// <summary>
        /// Tuple with two ints; the code shown sets no order or bounds on them.
        /// </summary>
        [DataMember]
        public Tuple<int,int> PortRange { get; set; }

        [DataMember]
        public string Configuration { get; set; }

        /// <summary>
        /// Used in OpenVpnProtocolDetector to avoid iterating over protocol enum values.
        /// </summary>
        [DataMember]
        public OpenVpnProtocol Protocol { get; set; }

        [DataMember]
        public OpenVpnAdapter Adapter { get; set; }

        /// <summary>Runs the OpenVPN 2.4 build when the adapter is TAP-Windows6.</summary>
        [DataMember]
        public bool Use24WithTap { get; set; }
    }
}
