/*
 * Maps the JSON keys "bw_available" and "bw" onto two integer properties for Json.NET.
 */
using Newtonsoft.Json;

internal class BandwidthStats
{
    [JsonProperty("bw_available")]
    public int BandwidthAvailable
    {
        get
        {
            return bandwidthAvailable;
        }
        set
        {
            bandwidthAvailable = value;
        }
    }

    [JsonProperty("bw")]
    public int Bandwidth
    {
        get
        {
            return bandwidth;
        }
        set
        {
            bandwidth = value;
        }
    }

    /// <summary>
    /// Both values start at -1, so a key absent from the JSON leaves -1 rather than 0.
    /// </summary>
    public BandwidthStats()
    {
        BandwidthAvailable = -1;
        Bandwidth = -1;
    }

    private int bandwidthAvailable;
    private int bandwidth;
}
