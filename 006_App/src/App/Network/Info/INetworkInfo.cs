/*
 * Display data for a network entry: id, name, optional description, tooltip, flag object and a
 * settable visibility.
 */
namespace App.Network.Info
{
    public interface INetworkInfo
    {
        short Id { get; }
        string NetworkInfoDisplayName { get; }
        string NetworkInfoDescription { get; }
        string Tooltip { get; }
        bool HasNetworkInfoDescription { get; }
        object Flag { get; }
        bool IsVisible { get; set; }
    }
}
