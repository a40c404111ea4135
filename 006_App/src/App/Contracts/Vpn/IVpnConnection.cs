/*
 * Describes a VPN connection that callers can query for protocol, state, server name and busy
 * flag. They can connect or disconnect either synchronously or asynchronously, and subscribe to
 * connection state and traffic changes. The async connect reports its outcome as a bool, while the
 * synchronous one returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calmedor.ComLib;

namespace App.Contracts.Vpn;

internal interface IVpnConnection
{
    event EventHandler<emSotDpkbYv1nDqUAb8.ConnectionStateEventArgs> ConnectionStateChanged;

    VpnProtocol GetProtocol();

    bool GetIsConnected();

    ConnectionState GetConnectionState();

    string GetServerName();

    bool GetIsBusy();

    void SetIsBusy(bool value);

    void Disconnect(bool hard);

    Task DisconnectAsync(bool hard);

    IEnumerable<VpnProtocol> GetAvailableProtocols();

    void SetAutoReconnect(bool enabled);

    /// <summary>
    /// When omitted, killApps defaults to false, outboundGroup to 0 and inboundGroup to null.
    /// </summary>
    Task<bool> ConnectAsync(string server, VpnProtocol protocol, bool killApps = false, int outboundGroup = 0,
        int? inboundGroup = default);

    void Connect(string server, VpnProtocol protocol, bool killApps, int outboundGroup,
        int? inboundGroup = default);

    void AddConnectionHandler(EventHandler handler);

    void RemoveConnectionHandler(EventHandler handler);

    event EventHandler<TrafficInfo> TrafficUpdated;

    void AddTrafficHandler(EventHandler<bool> handler);

    void RemoveTrafficHandler(EventHandler<bool> handler);

    void SetHardDisconnect(bool hard);

    bool IsReconnecting();
}
