namespace Calmedor.ComLib
{
    /// <summary>Which address family of the server a connection uses (the GUI setting ServerIpVersion).</summary>
    public enum ServerIpVersionType
    {
        Unspecified,
        IPv4
    }
}
