namespace Calmedor.ComLib
{
    /// <summary>The virtual adapter driver an OpenVPN connection runs over.</summary>
    public enum OpenVpnAdapter
    {
        TapWindows6,
        Wintun
    }
}
