/*
 * Switches the firewall between filtering modes around a VPN connection. It can unblock traffic
 * while diverting by remote address, restrict traffic to the VPN adapter, or remove binding rules
 * and saved routes after a disconnect. The public entry points first check the instance or worker
 * state and ask the firewall client to delete existing rules before adding new ones; only after
 * every step succeeds do they record the new mode in CurrentMode. The methods share the
 * configuration's backup list of routes, the ipRangesExcluded flag and the active session, and the
 * exception event is updated without a lock.
 */
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using NetworkAdapters;
using NetworkRoutes;
using SystemBackup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using VpnState;

namespace Calmedor.VpnLib
{
    public partial class HideFirewall
    {
        public event EventHandler OnException
        {
            add
            {
                // Lock-free subscribe: the combined delegate is published only if the field still
                // holds the value read; otherwise CompareExchange returns the newer value and the
                // loop retries, so concurrent subscribers are not lost.
                EventHandler current = exceptionHandler;
                EventHandler previous;
                do
                {
                    previous = current;
                    EventHandler combined = (EventHandler)CombineDelegates(previous, value);
                    current = Interlocked.CompareExchange(ref exceptionHandler, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                // Same compare-and-retry loop as add, so a concurrent add or remove is never
                // overwritten.
                EventHandler current = exceptionHandler;
                EventHandler previous;
                do
                {
                    previous = current;
                    EventHandler remaining = (EventHandler)RemoveDelegate(previous, value);
                    current = Interlocked.CompareExchange(ref exceptionHandler, remaining, previous);
                }
                while (current != previous);
            }
        }

        public ProtectionLevel CurrentMode
        {
            get
            {
                return currentMode;
            }
            private set
            {
                currentMode = value;
            }
        }

        /// <summary>
        /// Can be set from outside the class, but only read inside it.
        /// </summary>
        public SafeDns DnsGuard
        {
            private get
            {
                return dnsGuard;
            }
            set
            {
                dnsGuard = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HideFirewall GetInstance()
        {
            // The Lazy wrapper creates the instance on first access, and every later call returns
            // that same object.
            return lazyInstance.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopDiversion()
        {
            // When IsInstanceCreated is false, no rules are deleted and no workers are disposed.
            if (!IsInstanceCreated())
            {
                return;
            }
            ((FirewallClient)firewallClient).DeleteRules(true, (string)GetResourceString(12644));
            // Workers are disposed only after their rules have been deleted.
            DisposeWorkers();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void VpnDisconnected()
        {
            if (!IsInstanceCreated())
            {
                return;
            }
            // The sub-logger is disposed in the finally block even if a step throws.
            IDisposableLogger disposableLogger = (IDisposableLogger)GetSubLogger(logger, StringTable.GetString(12674));
            try
            {
                ((FirewallClient)firewallClient).DeleteBindingRules(true, (string)GetResourceString(12674));
                // Binding rules are removed first, then StopDiversion deletes the remaining rules
                // and disposes the workers.
                StopDiversion();
                // Saved routes are only processed when the backup list has entries; each deletion
                // has its own try, so one failing route is logged and the rest are still
                // attempted.
                if (((RouteCleanup.RouteCleanupRequest)GetHideFirewallBackup(((Settings.Configuration)configuration).Backup)).RoutesToDelete.Count > 0)
                {
                    WriteDebug(disposableLogger, GetResourceString(12708));
                    foreach (IpHelperNative.IpForwardRow entry in ((BackupSettings)GetBackup(configuration)).HideFirewallBackup.RoutesToDelete)
                    {
                        try
                        {
                            ((ILogger)disposableLogger).Debug((string)FormatString(GetResourceString(12794), entry));
                            DeleteRoute(entry);
                        }
                        catch (Exception ex)
                        {
                            WriteError(disposableLogger, GetResourceString(12828), ex);
                        }
                    }
                    // The list is cleared and the backup saved even when some deletions failed, so
                    // failed routes are not retried from the backup.
                    ClearList(((BackupSettings)GetBackup(configuration)).HideFirewallBackup.RoutesToDelete);
                    ((Settings.Configuration)configuration).SaveBackup();
                }
                ipRangesExcluded = false;
                // If rule reapplication reports failure, the session reference is dropped and the
                // firewall client is stopped.
                if (!ApplyFirewallRules())
                {
                    activeSession = null;
                    ((FirewallClient)firewallClient).Stop(true);
                }
            }
            finally
            {
                if (disposableLogger != null)
                {
                    DisposeObject(disposableLogger);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnblockEverythingAndDivert(IPAddress remoteIp)
        {
            if (remoteIp == null)
            {
                throw new ArgumentNullException(StringTable.GetString(12874));
            }
            // Without a running worker, filtering is stopped instead, and CurrentMode keeps its
            // previous value.
            if (!IsWorkerRunning())
            {
                StopFiltering();
                return;
            }
            // Returns early only when both hold: the mode is already Unblocked and no instance
            // exists.
            if (CurrentMode == ProtectionLevel.Unblocked && !IsInstanceCreated())
            {
                return;
            }
            ((Logger)logger).Debug(string.Format(StringTable.GetString(12894), CurrentMode));
            ((FirewallClient)firewallClient).DeleteRules(false, StringTable.GetString(12976));
            // GetAddressBytes yields 4 bytes for an IPv4 address and 16 for IPv6, so the rule
            // matches the address family of remoteIp.
            AddAddressRules((AdapterHandle)adapterHandle, remoteIp.GetAddressBytes());
            WriteLoggerDebug(logger, StringTable.GetString(13032));
            // Set last, so an exception in AddAddressRules leaves the previous mode in place.
            CurrentMode = ProtectionLevel.Unblocked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void AllowOnlyVpnInterface(NetworkAdapter vpnAdapter, AdapterBinding externAdapter)
        {
            if (vpnAdapter == null)
            {
                throw new ArgumentNullException((string)GetResourceString(13072));
            }
            if (externAdapter == null)
            {
                throw new ArgumentNullException(StringTable.GetString(13096));
            }
            IDisposableLogger disposableLogger = (IDisposableLogger)GetSubLogger(logger, StringTable.GetString(13126));
            try
            {
                EnsureInstance();
                // The adapter is refreshed before its interface index is read, so the index
                // matches current system state.
                RefreshAdapter(vpnAdapter);
                int interfaceIndex = (int)GetInterfaceIndex(vpnAdapter);
                WriteDebug(disposableLogger, string.Format((string)GetResourceString(13172), interfaceIndex, CurrentMode));
                // When leaving BlockAll, old rules are deleted and, if a worker runs, address
                // rules for the external adapter's remote address are added, as in
                // UnblockEverythingAndDivert.
                if (CurrentMode == ProtectionLevel.BlockAll)
                {
                    ((FirewallClient)firewallClient).DeleteRules(false, (string)GetResourceString(13126));
                    if (IsWorkerRunning())
                    {
                        AddAddressRules((AdapterHandle)adapterHandle, ((IPAddress)GetRemoteAddress(externAdapter)).GetAddressBytes());
                    }
                }
                // Order matters: old binding rules are cleared before the default rule and the
                // port filter for the VPN interface are added; the port filter is told whether the
                // adapter has IPv6.
                DeleteAllBindingRules();
                AddDefaultRule(0);
                SetPortFilter(interfaceIndex, HasIPv6(vpnAdapter));
                // With no worker running, a plain address filter rule for the remote address takes
                // the place of the address rules.
                if (!IsWorkerRunning())
                {
                    AddAddressFilterRule((IPAddress)GetRemoteAddress(externAdapter), null);
                }
                AllowAdapterDnsServers(vpnAdapter, disposableLogger);
                AllowLoopbackDhcpAndWhiteLists();
                ExcludeSplitTunnelIPRanges(externAdapter);
                // Reached only if every step above succeeded; otherwise HandleConnectionError
                // receives the exception and the mode is unchanged.
                CurrentMode = ProtectionLevel.VpnOnly;
            }
            catch (Exception ex)
            {
                HandleConnectionError(ex, (string)GetResourceString(13238));
            }
            finally
            {
                DisposeObject(disposableLogger);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AllowAdapterDnsServers(NetworkAdapter adapter, ILogger log)
        {
            // Refreshed again so the DNS lists reflect the adapter's current configuration.
            RefreshAdapter(adapter);
            IpAddressGroups dnsSettings = (IpAddressGroups)GetDnsServerLists(adapter);
            bool anyAllowed = false;
            // IPv4 servers come first, then IPv6, and each one gets its own allow-DNS rule.
            IEnumerator<IPAddress> enumerator = Enumerable.Concat<IPAddress>(dnsSettings.GetPreferredIpv4DnsServers(), dnsSettings.GetPreferredIpv6DnsServers()).GetEnumerator();
            try
            {
                while (AdvanceEnumerator(enumerator))
                {
                    IPAddress address = enumerator.Current;
                    WriteDebug(log, FormatString(GetResourceString(13298), address));
                    AddRule_AllowDns(address, null);
                    anyAllowed = true;
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    DisposeObject(enumerator);
                }
            }
            // An adapter with zero DNS servers only logs a warning and does not throw.
            if (!anyAllowed)
            {
                WriteWarning(log, ConcatStrings(StringTable.GetString(13348), adapter.Name));
            }
        }

        private readonly object configuration;

        private readonly object dnsLeakProtection;

        private readonly object logger;

        /// <summary>
        /// Cleared in VpnDisconnected when rule reapplication fails.
        /// </summary>
        private object activeSession;

        private readonly object ruleLock;

        private readonly object defaultPayload;

        private readonly object anyAddress;

        private object ikeSaClient;

        private object ipSecSaClient;

        private object adapterHandle;

        private List<string> allowedHosts;

        /// <summary>
        /// Backs GetInstance.
        /// </summary>
        private static readonly Lazy<HideFirewall> lazyInstance;

        private bool connectivityLimited;

        private bool appsLimitedToVpn;

        /// <summary>
        /// Reset to false in VpnDisconnected before the firewall rules are reapplied.
        /// </summary>
        private bool ipRangesExcluded;

        private readonly object firewallClient;

        /// <summary>
        /// Replaced as a whole through Interlocked.CompareExchange by the event accessors.
        /// </summary>
        private EventHandler exceptionHandler;

        /// <summary>
        /// Backing field for CurrentMode, written only after a mode change completes.
        /// </summary>
        private ProtectionLevel currentMode;

        private SafeDns dnsGuard;

        private static object currentInstance;
    }
}
