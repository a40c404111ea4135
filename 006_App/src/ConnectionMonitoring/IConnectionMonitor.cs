/*
 * Declares a connection monitor contract that raises events when the connection state or server
 * list changes, and offers calls to disconnect, reconnect, reset the connection and check whether
 * a server is available.
 */
using ConnectionEvents;
using System;
using System.Collections.Generic;

namespace ConnectionMonitoring
{
    internal interface IConnectionMonitor
    {
        event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Each payload pairs a ContactMessage with a list of NetworkInfo entries.
        /// </summary>
        event EventHandler<Tuple<ContactMessage, List<global::Calmedor.Model.Api.NetworkInfo>>> ServerListChanged;

        void Disconnect(bool full = true);

        bool IsServerAvailable(ContactMessage newVpnState);

        void Reconnect();

        void ResetConnection();
    }
}
