/*
 * Holds one JSON record about a network connection: whether it is connected, an IP address, a
 * country code and name, and a latitude/longitude pair. Newtonsoft.Json maps each property to the
 * key named in its attribute.
 */
using System.Windows;
using System.Windows.Controls;


namespace GeoLocation
{
    internal class GeoInfo
    {
        bool isConnected;
        string ipAddress;
        string countryCode;
        string countryName;
        float latitude;
        float longitude;


        [Newtonsoft.Json.JsonProperty("isConnected")]
        public bool IsConnected { get => isConnected; set => isConnected = value; }
        [Newtonsoft.Json.JsonProperty("ip")]
        public string IpAddress { get => ipAddress; set => ipAddress = value; }
        [Newtonsoft.Json.JsonProperty("countryCode")]
        public string CountryCode { get => countryCode; set => countryCode = value; }
        [Newtonsoft.Json.JsonProperty("countryName")]
        public string CountryName { get => countryName; set => countryName = value; }
        /// <summary>
        /// The JSON keys for the coordinates are written capitalised as Lat and Lon, unlike the
        /// other keys.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Lat")]
        public float Latitude { get => latitude; set => latitude = value; }
        [Newtonsoft.Json.JsonProperty("Lon")]
        public float Longitude { get => longitude; set => longitude = value; }

        /// <summary>
        /// As text, the record shows only its IP address, which is null until one is set.
        /// </summary>
        public override string ToString() => IpAddress;

    }
}
