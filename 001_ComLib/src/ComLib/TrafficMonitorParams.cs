/*
 * Settings sent through IConfiguration.SetTrafficMonitorParams: an interval in seconds and an
 * inbound traffic figure.
 */
using System.Runtime.Serialization;

namespace Calmedor.ComLib
{
    [DataContract]
    public class TrafficMonitorParams
    {
        /// <summary>
        /// Seconds.
        /// </summary>
        [DataMember]
        public int Interval { get; set; }

        [DataMember]
        public ulong CurrentTrafficIn { get; set; }
    }
}
