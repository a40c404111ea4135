/*
 * Extends the Calmedor.ComLib connection with events for network disabling, firewall exception
 * hiding, traffic, state and network changes and SoftEther VPN updates, plus PrepareRasBook with a
 * force flag.
 */
using System;

namespace App.Vpn
{
    internal interface IVpnConnection : Calmedor.ComLib.IConnection
    {
        event EventHandler NetworkDisabled;

        event EventHandler HideFirewallException;

        event EventHandler<Calmedor.ComLib.TrafficInfo> TrafficUpdated;

        event EventHandler<Calmedor.ComLib.ConnectionStateChanged> ConnectionStateChanged;

        event EventHandler<string> SoftEtherVpnUpdated;

        event EventHandler<Calmedor.ComLib.NetworkChangeInfo> NetworkChanged;

        void PrepareRasBook(bool force);
    }
}
