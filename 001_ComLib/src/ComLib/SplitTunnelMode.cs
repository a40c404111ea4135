namespace Calmedor.ComLib
{
    /// <summary>
    /// None turns off app-based split tunneling; the other two choose which FirewallParams app list
    /// is used.
    /// </summary>
    public enum SplitTunnelMode
    {
        None,
        Blacklisted,
        Whitelisted,

        // Names that other versions of the code use: the listed apps leave the tunnel (Exclusive) or only
        // they use it (Inclusive).
        Off = None,
        Disabled = None,
        Exclusive = Blacklisted,
        Inclusive = Whitelisted
    }
}
