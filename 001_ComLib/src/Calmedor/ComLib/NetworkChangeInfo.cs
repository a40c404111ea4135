namespace Calmedor.ComLib
{
    using System.Net.NetworkInformation;
    using System.Runtime.Serialization;

    /// <summary>
    /// A network the machine joined; WifiInfo is null for a wired network.
    /// </summary>
    [DataContract]
    public class NetworkChangeInfo
    {
        [DataMember]
        public NetworkInterfaceType NetworkInterfaceType { get; set; }

        [DataMember]
        public WifiInfo WifiInfo { get; set; }
    }
}
