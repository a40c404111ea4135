/*
 * Server selection contract: add or remove server-change handlers, and set a server's favorite or
 * hidden flag.
 */
using System;
using App.Servers.Events;

namespace App.ServerSelection
{
    internal interface IServerSelector
    {
        void AddServerChangedHandler(EventHandler<WifiChangedEventArgs> handler);

        void RemoveServerChangedHandler(EventHandler<WifiChangedEventArgs> handler);

        /// <summary>
        /// The server is passed as the same event-args type that the change event carries.
        /// </summary>
        void SetServerFavorite(WifiChangedEventArgs server, bool value);

        void SetServerHidden(WifiChangedEventArgs server, bool value);
    }
}
