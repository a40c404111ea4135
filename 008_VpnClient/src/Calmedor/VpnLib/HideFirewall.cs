using System;
using System.IO;
using System.Net;
using Calmedor.Common.Logging;
using NetworkAdapters;
using NetworkRoutes;
using DnsProtection;

namespace Calmedor.VpnLib
{
    public enum FirewallState
    {
        Disabled,
        Enabled
    }

    /// <summary>
    /// The kill switch the service and the connections call. Its rules live in the NetFilter driver
    /// (VpnFirewall/HideFirewall.*.cs hold the rest of this class); this piece makes it for one user's settings
    /// and lets go of what it holds.
    /// </summary>
    public partial class HideFirewall
    {
        internal HideFirewall(Settings.Configuration configuration, DnsLeakProtection dnsLeakProtection)
        {
            this.configuration = configuration;
            this.dnsLeakProtection = dnsLeakProtection;
            firewallClient = new FirewallClient();
            logger = new Logger(nameof(HideFirewall));
            ruleLock = new object();
            // A rule's address mask: the whole address, IPv4 or IPv6.
            defaultPayload = new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 };
            // Any local address.
            anyAddress = new byte[16];
            allowedHosts = new System.Collections.Generic.List<string>();
            AddSettingsChanged(configuration, (EventHandler)new ConfigChangeHandler { owner = this, configuration = configuration }.OnSettingsChanged);
        }

        /// <summary>Enabled while the kill switch holds rules in the driver.</summary>
        public FirewallState State => CurrentMode == VpnState.ProtectionLevel.None ? FirewallState.Disabled : FirewallState.Enabled;

        /// <summary>Lifts every rule the kill switch holds and gives the adapters their own DNS servers back.</summary>
        public void Free()
        {
            if (IsInstanceCreated())
                StopFiltering();
            SetProtectionLevel(VpnState.ProtectionLevel.None);
            ((DnsLeakProtection)dnsLeakProtection).Unprotect();
        }

        /// <summary>
        /// The machine's adapter that reaches the internet outside the VPN, with the VPN server it leads to;
        /// null while the adapter watcher has found none.
        /// </summary>
        internal AdapterBinding GetExternAdapter(IPAddress remote)
        {
            if (remote == null || !(((Settings.Configuration)configuration).PublicExternAdapter is NetworkAdapter adapter))
                return null;
            return new AdapterBinding(adapter.AdapterGuid(), remote);
        }

        /// <summary>
        /// Unregisters the NetFilter driver and deletes the driver file that Connect copied into the system's
        /// drivers folder.
        /// </summary>
        internal static void UninstallDriver()
        {
            FirewallClient.UnregisterDriver((string)GetResourceString(16524));
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.GetString(16676), (string)GetResourceString(16640));
            Common.Try.Catch(() => IpHelperNative.Wow64EnableWow64FsRedirection(false));
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            finally
            {
                Common.Try.Catch(() => IpHelperNative.Wow64EnableWow64FsRedirection(true));
            }
        }

        private void SetProtectionLevel(VpnState.ProtectionLevel level)
        {
            CurrentMode = level;
        }
    }
}

namespace VpnState
{
    /// <summary>What the kill switch lets through: None holds no rules.</summary>
    public enum ProtectionLevel
    {
        None,
        SafeConnect,
        BlockAll,
        Unblocked,
        VpnOnly,
        Connected,
        AppsLimited,
        ConnectivityLimited
    }
}

namespace NetworkAdapters
{
    /// <summary>An adapter of the machine bound to the remote address it is used to reach.</summary>
    internal class AdapterBinding : NetworkAdapter
    {
        internal AdapterBinding(string adapterKey, IPAddress remoteAddress)
            : base(adapterKey)
        {
            RemoteAddress = remoteAddress;
        }

        internal IPAddress RemoteAddress { get; }
    }
}
