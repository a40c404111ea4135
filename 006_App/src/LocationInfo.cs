/*
 * Binds a city, a country code and name, a continent and a coordinate pair to JSON keys for
 * Json.NET. Its setters map out-of-range or infinite latitudes and longitudes to NaN. With no
 * constructor, though, both coordinates start at 0 rather than NaN.
 */
using Newtonsoft.Json;

internal class LocationInfo
{
    /// <summary>
    /// NullValueHandling.Ignore makes Json.NET skip a JSON null here instead of assigning it to the
    /// float.
    /// </summary>
    [JsonProperty("lat", NullValueHandling = NullValueHandling.Ignore)]
    public float Latitude
    {
        get
        {
            return latitude;
        }
        set
        {
            latitude = ((float.IsInfinity(value) || value < -90f || value > 90f) ? float.NaN : value);
        }
    }

    [JsonProperty("lon", NullValueHandling = NullValueHandling.Ignore)]
    public float Longitude
    {
        get
        {
            return longitude;
        }
        set
        {
            // Example: 180 and -180 are kept, while 180.5 becomes NaN.
            longitude = ((float.IsInfinity(value) || value < -180f || value > 180f) ? float.NaN : value);
        }
    }

    [JsonProperty("cityName")]
    public string CityName
    {
        get
        {
            return cityName;
        }
        set
        {
            cityName = value;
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
    public string CountryName { get; set; }

    [JsonProperty("continent")]
    public string Continent
    {
        get
        {
            return continent;
        }
        set
        {
            continent = value;
        }
    }

    private float latitude;
    private float longitude;
    private string cityName;
    private string countryCode;
    private string continent;
}
