namespace Calmedor.ComLib
{
    using System.Runtime.Serialization;

    [DataContract()]
    public class SafeDns
    {
        /// <summary>
        /// Both address lists start as empty arrays rather than null, so callers can enumerate them
        /// without null checks.
        /// </summary>
        public SafeDns()
        {
            this.IPv4 = new string[0];
            this.IPv6 = new string[0];
        }

        [DataMember()]
        public string[] IPv4 { get; set; }

        [DataMember()]
        public string[] IPv6 { get; set; }
    }
}
