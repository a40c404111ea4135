using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Calmedor.Common.Logging;
using ProcessMonitor;

namespace Calmedor.VpnLib.Vpn
{
    internal static class VpnSessionStates
    {
        /// <summary>Closed: traffic is not bound to the VPN adapter; Opening: the binding is being made; Open: bound.</summary>
        internal enum AdapterStatus
        {
            Closed,
            Opening,
            Open
        }
    }

    /// <summary>
    /// The hold that the "bind to the VPN" and reconnect settings keep on the VPN adapter, so that traffic
    /// cannot leave outside the tunnel while it drops: the kill switch keeps only the way to the VPN server
    /// (and the session's adapter) open, or blocks everything when it cannot.
    /// </summary>
    internal sealed class VpnAdapter
    {
        private static readonly ILogger logger = LoggerFactory.Get(nameof(VpnAdapter));
        private readonly HideFirewall firewall;
        private VpnSessionStates.AdapterStatus status = VpnSessionStates.AdapterStatus.Closed;

        private VpnAdapter(HideFirewall firewall)
        {
            this.firewall = firewall;
        }

        public static VpnAdapter Create(HideFirewall firewall) => new VpnAdapter(firewall);

        public VpnSessionStates.AdapterStatus GetStatus() => status;

        /// <summary>Keeps only the session's adapter open; with blockOnFailure, everything is blocked when that fails.</summary>
        public bool TryConnect(Settings.NetworkAdapters adapters, bool blockOnFailure)
        {
            return Hold(null, adapters.Default, blockOnFailure);
        }

        /// <summary>Keeps only the way to the server (and the session's adapter, if given) open for a new dial.</summary>
        public bool TryReconnect(string server, Settings.NetworkAdapters adapters, global::NetworkAdapters.NetworkAdapter session)
        {
            IPAddress remote = Common.Try.Catch(() => IPAddress.TryParse(server, out var ip) ? ip : Dns.GetHostAddresses(server).First(), null);
            return Hold(remote, session, false);
        }

        /// <summary>True when the kill switch already lets traffic out through that adapter alone.</summary>
        public bool IsReady(int adapterIndex, Settings.NetworkAdapters adapters)
        {
            return firewall.CurrentMode == VpnState.ProtectionLevel.VpnOnly;
        }

        /// <summary>Lets go of the hold: the kill switch drops what it kept for the session.</summary>
        public void Close()
        {
            status = VpnSessionStates.AdapterStatus.Closed;
            firewall.VpnDisconnected();
        }

        private bool Hold(IPAddress remote, global::NetworkAdapters.NetworkAdapter session, bool blockOnFailure)
        {
            status = VpnSessionStates.AdapterStatus.Opening;
            firewall.PrepareSafeConnect(() => firewall.GetExternAdapter(remote), session, blockOnFailure);
            bool held = firewall.CurrentMode == VpnState.ProtectionLevel.SafeConnect;
            if (!held)
                logger.Warn("The kill switch could not keep the way to the VPN open");
            status = held ? VpnSessionStates.AdapterStatus.Open : VpnSessionStates.AdapterStatus.Closed;
            return held;
        }
    }

    /// <summary>The machine's network as the connection checks it.</summary>
    internal static class NetworkStatus
    {
        private static readonly ILogger logger = LoggerFactory.Get(nameof(NetworkStatus));

        /// <summary>True while another dial-up or VPN link of the machine is up.</summary>
        public static bool IsAdapterAvailable()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Ppp && n.OperationalStatus == OperationalStatus.Up);
        }

        /// <summary>True when a link other than loopback is up.</summary>
        public static bool IsNetworkReady()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up);
        }

        /// <summary>
        /// Lets traffic out through one interface alone (and to the VPN server outside it); interface 0, or an
        /// outside adapter not found, blocks everything.
        /// </summary>
        public static void BindToInterface(HideFirewall firewall, uint interfaceIndex, IPAddress remote = null)
        {
            var externAdapter = interfaceIndex == 0 ? null : firewall.GetExternAdapter(remote);
            if (externAdapter == null)
            {
                logger.Warn("Blocking all traffic (interface " + interfaceIndex + ")");
                firewall.BlockEverything();
                return;
            }
            firewall.AllowOnlyVpnInterface(new global::NetworkAdapters.NetworkAdapter((int)interfaceIndex), externAdapter);
        }
    }

    /// <summary>Reports when one of the session's adapters leaves the machine or goes down (a WMI watcher each).</summary>
    internal sealed class AdapterWatcher
    {
        private readonly Settings.NetworkAdapters adapters;
        private readonly List<ProcessStartWatcher> watchers = new List<ProcessStartWatcher>();
        private EventHandler changed;

        public AdapterWatcher(Settings.NetworkAdapters adapters)
        {
            this.adapters = adapters;
        }

        public void AddChangedHandler(EventHandler handler) => changed += handler;

        public void RemoveChangedHandler(EventHandler handler) => changed -= handler;

        public void Start()
        {
            foreach (var adapter in adapters.GetAdapters())
            {
                var watcher = new ProcessStartWatcher(adapter);
                watcher.ProcessStarted += (sender, e) => changed?.Invoke(this, EventArgs.Empty);
                watchers.Add(watcher);
                watcher.Start();
            }
        }

        public void Stop()
        {
            foreach (var watcher in watchers)
                watcher.Dispose();
            watchers.Clear();
        }
    }
}

namespace Calmedor.VpnLib.Vpn
{
    /// <summary>Drops the DNS answers the machine cached before the tunnel changed, so names resolve anew.</summary>
    internal static class DnsGuard
    {
        public static void Run()
        {
            uint error = NetworkRoutes.IpHelperNative.DnsFlushResolverCache();
            if (error == 0)
                throw new InvalidOperationException("DnsFlushResolverCache failed");
        }
    }

    /// <summary>What runs beside the state machine when a tunnel comes up or goes down.</summary>
    internal static class ConnectionHooks
    {
        /// <summary>Flushes the DNS cache and splits the tunnel by app and IP range on the session's adapter and the outside one.</summary>
        public static void OnConnected(Connection connection)
        {
            Common.Try.Catch(DnsGuard.Run);
            var vpnAdapter = connection.NetworkAdapters.Default;
            var localAdapter = Common.Try.Catch(() => connection.HideFirewall.GetExternAdapter(connection.RemoteAddress), null);
            if (vpnAdapter != null && localAdapter != null)
                Common.Try.Catch(() => connection.HideFirewall.ApplySplitTunnelRules(vpnAdapter, localAdapter));
        }

        public static void OnDisconnected() => Common.Try.Catch(DnsGuard.Run);
    }

    /// <summary>
    /// Switches the DNS client's binding to the local addresses off while a tunnel is dialled and on again after:
    /// a marker key in the registry stands while it is off.
    /// </summary>
    internal static class DiagnosticsWriter
    {
        public static void SetAdapterEnabled(bool enable)
        {
            RegistryTools.DnsLookup.UpdateMarkerKey(enable);
        }
    }
}
