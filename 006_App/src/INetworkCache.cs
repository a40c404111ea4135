/*
 * Holds a settable current network and a network list, and keeps separate handler registrations
 * for list changes and current-network changes.
 */
using System;
using System.Collections.Generic;
using Calmedor.Core.Backend.Api;

interface INetworkCache
{
    NetworkInfo Current { get; set; }
    IReadOnlyCollection<NetworkInfo> Networks();
    bool IsNetworkListed(NetworkInfo network);
    void AddNetworksChanged(EventHandler handler);
    void RemoveNetworksChanged(EventHandler handler);
    void AddCurrentChanged(EventHandler<NetworkInfo> handler);
    void RemoveCurrentChanged(EventHandler<NetworkInfo> handler);
    /// <summary>
    /// Returns a function that produces a name, not the name itself.
    /// </summary>
    Func<string> NameProvider();
}
