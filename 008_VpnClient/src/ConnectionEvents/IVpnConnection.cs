/*
 * Declares what a VPN connection object exposes: its protocol, adding and removing state-change
 * handlers, enabling or disabling it, and ending the connection.
 */
using Calmedor.ComLib;
using DotRas;
using Microsoft.Win32;
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;


namespace ConnectionEvents
{
    internal interface IVpnConnection : IDisposable
    {
        VpnProtocol Protocol { get; }

        /// <summary>
        /// Handlers receive ConnectionStateChanged arguments, and each handler that is added is
        /// taken off again with RemoveStateChangedHandler.
        /// </summary>
        void AddStateChangedHandler(EventHandler<ConnectionStateChanged> value);

        void RemoveStateChangedHandler(EventHandler<ConnectionStateChanged> value);

        void SetEnabled(bool enabled);

        /// <summary>
        /// Ends the connection; a silent one skips the Disconnecting state.
        /// </summary>
        void Disconnect(bool silent);
    }
}
