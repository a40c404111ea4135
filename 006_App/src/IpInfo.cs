/*
 * Holds connection state, an IP address, a country code and name, and a coordinate pair, each
 * bound to a JSON key through Json.NET. The coordinate setters turn any out-of-range or infinite
 * value into NaN. The constructor also starts both coordinates at NaN, so NaN marks a position
 * that is unknown or rejected.
 */
using Newtonsoft.Json;
using System;

internal class IpInfo
{
    [JsonProperty("isConnected")]
    public bool IsConnected
    {
        get
        {
            return isConnected;
        }
        set
        {
            isConnected = value;
        }
    }

    [JsonProperty("ip")]
    public string Ip
    {
        get
        {
            return ip;
        }
        set
        {
            ip = value;
        }
    }

    [JsonProperty("countryCode")]
    public string CountryCode
    {
        get
        {
            return countryCode;
        }
        set
        {
            countryCode = value;
        }
    }

    [JsonProperty("countryName")]
    public string CountryName
    {
        get
        {
            return countryName;
        }
        set
        {
            countryName = value;
        }
    }

    /// <summary>
    /// NullValueHandling.Ignore makes Json.NET skip a JSON null here, so the NaN set in the
    /// constructor remains.
    /// </summary>
    [JsonProperty("Lat", NullValueHandling = NullValueHandling.Ignore)]
    public float Latitude
    {
        get
        {
            return latitude;
        }
        set
        {
            // Example: 95 or positive infinity becomes NaN, while -90 and 90 are kept; NaN itself
            // passes through, since every comparison with it is false.
            latitude = ((Single.IsInfinity(value) || value < -90f || value > 90f) ? Single.NaN : value);
        }
    }

    [JsonProperty("Lon", NullValueHandling = NullValueHandling.Ignore)]
    public float Longitude
    {
        get
        {
            return longitude;
        }
        set
        {
            longitude = ((Single.IsInfinity(value) || value < -180f || value > 180f) ? Single.NaN : value);
        }
    }

    public IpInfo()
    {
        Latitude = Single.NaN;
        Longitude = Single.NaN;
    }

    /// <summary>
    /// Returns only the IP string, which is null until set.
    /// </summary>
    public override string ToString()
    {
        return Ip;
    }

    private float latitude;
    private float longitude;
    private bool isConnected;
    private string ip;
    private string countryCode;
    private string countryName;
}
