namespace Calmedor.ComLib
{
    /// <summary>
    /// Stored as a byte; Display names give the label shown in the UI.
    /// </summary>
    public enum OpenVpnProtocol : byte
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "UDP")]
        Udp,
        [System.ComponentModel.DataAnnotations.Display(Name = "TCP")]
        Tcp,

        // Names that other versions of the code use for the same transports.
        UDP = Udp,
        OpenVpnUdp = Udp,
        TCP = Tcp,
        OpenVpnTcp = Tcp
    }
}
