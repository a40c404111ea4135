/*
 * VPN client contract. It connects, synchronously or asynchronously, to a server given by name and
 * address with a protocol, an optional port and reconnect details. It disconnects in hard or soft
 * mode. It reports state, protocol, server, VPN IP and tunnel or network-block status. Connecting,
 * disconnecting and reconnect-state notifications use add/remove handler pairs, while state
 * changes and traffic updates use plain events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.ConnectionEvents;
using Calmedor.ComLib;

namespace App.VpnClient
{
    internal interface IVpnClient
    {
        void AddConnectingHandler(EventHandler handler);

        void RemoveConnectingHandler(EventHandler handler);

        event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;

        VpnProtocol GetProtocol();

        bool IsTunnelActive();

        ConnectionState GetConnectionState();

        string GetConnectedServer();

        string GetVpnIpAddress();

        bool IsReconnecting();

        void SetAutoReconnect(bool enabled);

        void Disconnect(bool hard);

        Task DisconnectAsync(bool hard);

        IEnumerable<VpnProtocol> GetAvailableProtocols();

        void SetTrafficMonitorParameters(bool enabled);

        /// <summary>
        /// Only this async form defaults isReconnect to false and attempt to 0; the synchronous
        /// Connect requires both.
        /// </summary>
        Task<bool> ConnectAsync(string server, string address, VpnProtocol protocol, bool isReconnect = false, int attempt = 0, int? port = default);

        void Connect(string server, string address, VpnProtocol protocol, bool isReconnect, int attempt, int? port = default);

        void AddDisconnectingHandler(EventHandler handler);

        void RemoveDisconnectingHandler(EventHandler handler);

        event EventHandler<TrafficInfo> TrafficUpdated;

        void AddReconnectStateHandler(EventHandler<bool> handler);

        void RemoveReconnectStateHandler(EventHandler<bool> handler);

        void SetFirewallEnabled(bool enabled);

        bool IsNetworkBlocked();
    }
}
