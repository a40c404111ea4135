using ComLib;
using DotRas;
using Microsoft.Win32;
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;


namespace ConnectionEvents
{
    /// <summary>
    /// Contract every VPN connection fulfils; disposing releases the connection.
    /// </summary>
    internal interface IVpnConnection : IDisposable
    {
        ComLib.VpnProtocol Protocol { get; }

        /// <summary>
        /// Handlers receive each state change of this connection.
        /// </summary>
        void AddStateChangedHandler(EventHandler<ComLib.ConnectionStateChanged> value);

        void RemoveStateChangedHandler(EventHandler<ComLib.ConnectionStateChanged> value);

        void SetEnabled(bool enabled);
    }
}
