using System;
using System.Linq;
using System.Net.NetworkInformation;
using Calmedor.Common.Logging;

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
    /// cannot leave outside the tunnel while it drops. Binding is the kill switch's work (HideFirewall with
    /// its NetFilter rules, not yet brought in): until then no binding can be made, so every attempt reports
    /// failure and the hold stays Closed.
    /// </summary>
    internal sealed class VpnAdapter
    {
        private static readonly ILogger logger = LoggerFactory.Get(nameof(VpnAdapter));
        private VpnSessionStates.AdapterStatus status = VpnSessionStates.AdapterStatus.Closed;

        public static VpnAdapter Create() => new VpnAdapter();

        public VpnSessionStates.AdapterStatus GetStatus() => status;

        public bool TryConnect(Settings.NetworkAdapters adapters, bool blockOnFailure)
        {
            logger.Warn("Binding to the VPN adapter needs the kill switch, which is off");
            return false;
        }

        public bool TryReconnect(string server, Settings.NetworkAdapters adapters, global::NetworkAdapters.NetworkAdapter session)
        {
            return TryConnect(adapters, false);
        }

        public bool IsReady(int adapterIndex, Settings.NetworkAdapters adapters)
        {
            return status == VpnSessionStates.AdapterStatus.Open;
        }

        public void Close()
        {
            status = VpnSessionStates.AdapterStatus.Closed;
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

        /// <summary>Binding all traffic to one interface (0: none) is the kill switch's work, which is off.</summary>
        public static void BindToInterface(uint interfaceIndex)
        {
            logger.Warn("Cannot bind traffic to interface " + interfaceIndex + ": the kill switch is off");
        }
    }

    /// <summary>Reports when one of the session's adapters leaves the machine or goes down.</summary>
    internal sealed class AdapterWatcher
    {
        private readonly Settings.NetworkAdapters adapters;
        private EventHandler changed;

        public AdapterWatcher(Settings.NetworkAdapters adapters)
        {
            this.adapters = adapters;
        }

        public void AddChangedHandler(EventHandler handler) => changed += handler;

        public void RemoveChangedHandler(EventHandler handler) => changed -= handler;

        public void Start() => NetworkChange.NetworkAddressChanged += OnAddressChanged;

        public void Stop() => NetworkChange.NetworkAddressChanged -= OnAddressChanged;

        private void OnAddressChanged(object sender, EventArgs e)
        {
            var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).Select(n => n.Name).ToList();
            if (adapters.GetAdapterNames().Any(name => !up.Contains(name)))
                changed?.Invoke(this, EventArgs.Empty);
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
        public static void OnConnected() => Common.Try.Catch(DnsGuard.Run);

        public static void OnDisconnected() => Common.Try.Catch(DnsGuard.Run);
    }

    /// <summary>
    /// Switches the DNS client's binding to the local addresses off while a tunnel is dialled and on again after.
    /// The registry tweaks that hold it (RegistryTuning) are not yet brought in, so this reports that it cannot.
    /// </summary>
    internal static class DiagnosticsWriter
    {
        public static void SetAdapterEnabled(bool enable)
        {
            throw new NotSupportedException("The registry tweaks are not brought in yet.");
        }
    }
}
