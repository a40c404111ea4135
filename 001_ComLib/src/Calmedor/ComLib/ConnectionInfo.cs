namespace Calmedor.ComLib
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The network the machine is connected through; WifiInfo is null for a wired network.
    /// </summary>
    [DataContract]
    public class ConnectionInfo
    {
        [DataMember]
        public WifiInfo WifiInfo { get; set; }
    }
}
