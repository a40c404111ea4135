namespace Calmedor.ComLib
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The Wi-Fi network an adapter is connected to.
    /// </summary>
    [DataContract]
    public class WifiInfo
    {
        [DataMember]
        public string Ssid { get; set; }

        [DataMember]
        public bool IsSecure { get; set; }
    }
}
