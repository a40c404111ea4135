/*
 * A numbered connection that pairs an entry network with an exit network.
 */
using App.Network.Info;

namespace App.Connections
{
    public interface IConnectionEntry
    {
        INetworkInfo Entry { get; }
        INetworkInfo Exit { get; }
        int Id { get; }
    }
}
