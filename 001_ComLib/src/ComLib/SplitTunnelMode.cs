namespace ComLib
{
    /// <summary>
    /// None turns off app-based split tunneling; the other two choose which FirewallParams app list
    /// is used.
    /// </summary>
    public enum SplitTunnelMode
    {
        None,
        Blacklisted,
        Whitelisted
    }
}
