/*
 * Declares peer discovery: subscribing to discovered-peer events, exposing an IP address, and a
 * ping check.
 */
using B2o24HixVYdSCGcPMPe;
using Networking;
using Versioning;
using System;

namespace Networking
{
    interface IPeerDiscovery
    {
        void AddPeerDiscovered(EventHandler<PeerInfo> handler);
        void RemovePeerDiscovered(EventHandler<PeerInfo> handler);
        string IPAddress { get; }
        /// <summary>
        /// Both flags default to true when omitted.
        /// </summary>
        bool TryPing(bool checkPrimary = true, bool checkSecondary = true);
    }
}
