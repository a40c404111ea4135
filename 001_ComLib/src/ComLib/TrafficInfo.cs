/*
 * Traffic counters pushed through the TrafficUpdate callback: current figures in each direction
 * plus the amount added since the previous update.
 */
using System.Runtime.Serialization;

namespace Calmedor.ComLib
{
    [DataContract]
    public class TrafficInfo
    {
        [DataMember]
        public ulong CurrentTrafficIn { get; set; }

        [DataMember]
        public ulong CurrentTrafficOut { get; set; }

        [DataMember]
        public ulong AddedTrafficSinceLastUpdateIn { get; set; }

        [DataMember]
        public ulong AddedTrafficSinceLastUpdateOut { get; set; }
    }
}
