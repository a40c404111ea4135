/*
 * Split-tunneling mode enum whose only defined value is None (0).
 */
namespace SplitTunneling {
    [tdxQ1FOWDlbaBIvoIZ.SettingName("SplitTunnelingMode")]
    internal enum SplitTunnelingMode {
        None = 0,
    }
}
