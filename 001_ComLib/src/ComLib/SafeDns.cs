/*
 * Holds safe-DNS server addresses as string arrays per IP family, both starting empty rather than
 * null.
 */
using System.Runtime.Serialization;

namespace ComLib
{
    [DataContract]
    public class SafeDns
    {
        public SafeDns()
        {
            IPv4 = new string[0];
            IPv6 = new string[0];
        }
        [DataMember]
        public string[] IPv4 { get; set; }
        [DataMember]
        public string[] IPv6 { get; set; }
    }
}
