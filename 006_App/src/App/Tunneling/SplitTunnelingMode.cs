/*
 * Split-tunneling mode with None as its only defined value.
 */
namespace App.Tunneling
{
    internal enum SplitTunnelingMode
    {
        None = 0
    }
}
