/*
 * Points the DNS servers of Ethernet and Wi-Fi adapters at a chosen safe set, keeps each adapter's
 * earlier servers as ItemFilter backups in the configuration, and later writes those backups back.
 * Protect, Unprotect and RepairBackups each take the same lock, so only one of them runs at a
 * time, while each spreads its per-adapter work across Parallel.ForEach. Protect merges new
 * backups into the stored list and saves both the safe set and the list. Unprotect applies and
 * then clears the stored backups, and RepairBackups reapplies given backups only to adapters that
 * still show a safe server.
 */
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using ItemSelection;
using NetworkAdapters;
using Protocols;
using Resources;
using Tunneling;
using VpnClient2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DnsProtection {
    internal class DnsLeakProtection {
        /// <summary>
        /// Shared by every instance; on restore it is started with the adapter GUID whenever a
        /// backup has RestoreIPv6Binding set.
        /// </summary>
        private static readonly OpenVpnLauncher BindingTool = new OpenVpnLauncher(StringResources.GetString(7504));
        /// <summary>
        /// Fallback safe set that ProtectCore uses when no SafeDns is passed and usePublicDns is
        /// true; PublicDnsIPv6 below pairs with it.
        /// </summary>
        private static readonly string[] PublicDnsIPv4 = { StringResources.GetString(7522), StringResources.GetString(7540) };
        private static readonly string[] PublicDnsIPv6 = { StringResources.GetString(7558), StringResources.GetString(7602) };

        private readonly Calmedor.VpnLib.Settings.Configuration configuration;
        private readonly Logger logger;
        /// <summary>
        /// Serializes the three public entry points so the stored backup list is never read and
        /// replaced by two of them at once.
        /// </summary>
        private readonly object protectionLock;

        /// <summary>
        /// Raised inside the lock with the merged backup list, before that list is written to the
        /// configuration.
        /// </summary>
        public event EventHandler<IReadOnlyCollection<ItemFilter>> DnsChanged;

        internal DnsLeakProtection(Calmedor.VpnLib.Settings.Configuration configuration) {
            this.configuration = configuration;
            logger = new Logger(StringResources.GetString(6612), StringResources.GetString(56));
            protectionLock = new object();
        }

        public void Unprotect() {
            lock (protectionLock) {
                RestoreDns();
            }
        }

        public void Protect(Func<bool> isCancelling, SafeDns safeDns, bool usePublicDns, string vpnAdapterId) {
            lock (protectionLock) {
                ProtectCore(isCancelling, safeDns, usePublicDns, vpnAdapterId);
            }
        }

        public bool RepairBackups(IEnumerable<ItemFilter> backups) {
            lock (protectionLock) {
                return RepairBackupsCore(backups);
            }
        }

        /// <summary>
        /// When safeDns is null, the default adapter replaces vpnAdapterId as the one adapter left
        /// untouched, and the safe set is either the public lists or that adapter's own current
        /// servers.
        /// </summary>
        private void ProtectCore(Func<bool> isCancelling, SafeDns safeDns, bool usePublicDns, string vpnAdapterId) {
            using (var log = logger.GetSubLogger(StringResources.GetString(6652))) {
                List<ItemFilter> backups;
                if (safeDns == null) {
                    var ethAdapter = configuration.NetworkAdapters.Default;
                    if (ethAdapter == null) {
                        log.Error(StringResources.GetString(6670), null);
                        return;
                    }
                    vpnAdapterId = ethAdapter.AdapterGuid();
                    if (usePublicDns)
                        safeDns = new SafeDns { IPv4 = PublicDnsIPv4, IPv6 = PublicDnsIPv6 };
                    else
                        safeDns = GetCurrentDns(ethAdapter);
                }
                // Returns before any adapter or stored backup is changed, so an empty IPv4 list
                // leaves the machine as it was.
                if (safeDns.IPv4.Length == 0) {
                    log.Warn(StringResources.GetString(6712));
                    return;
                }
                // A missing IPv6 list is only logged; adapters without a backup then keep their
                // IPv6 servers.
                if (safeDns.IPv6.IsEmptyOrWithNulls())
                    log.Debug(StringResources.GetString(6750));
                // Passing the stored backups in lets adapters that are already protected keep
                // their first saved servers instead of recording the safe set as their originals.
                backups = ChangeDns(isCancelling, configuration.Backup.NetworkAdaptersBackup, safeDns, vpnAdapterId);
                DnsChanged?.Invoke(this, backups);
                // These writes follow ChangeDns, so if it throws the stored safe set and backups
                // are not replaced.
                configuration.Backup.SafeDns = safeDns;
                configuration.Backup.NetworkAdaptersBackup = backups;
                configuration.SaveBackup();
            }
        }

        /// <summary>
        /// The result starts as a copy of existingBackups and gains only backups for adapters that
        /// had none. Example: stored backup for A, adapters A, B, C, B excluded: A gets the safe
        /// set again with its old backup, C gets a new one, and two backups are returned.
        /// </summary>
        List<ItemFilter> ChangeDns(Func<bool> isCancelling, IReadOnlyCollection<ItemFilter> existingBackups, SafeDns safeDns, string vpnAdapterId) {
            using (var log = logger.GetSubLogger(StringResources.GetString(6868))) {
                log.Debug(StringResources.GetString(6890) + safeDns.IPv4.StringJoin());
                log.Debug(StringResources.GetString(6906) + safeDns.IPv6.StringJoin());
                var newBackups = new List<ItemFilter>();
                newBackups.AddRange(existingBackups);
                // The loop body runs concurrently and List is not thread-safe, so additions go
                // through this lock.
                var syncRoot = new object();
                Parallel.ForEach(GetPhysicalAdapters(), (adapter, state) => {
                    if (adapter.Id == vpnAdapterId)
                        return;
                    if (state.IsStopped)
                        return;
                    // Stop prevents new iterations but lets running ones finish; adapters changed
                    // before that still have their backups returned and saved.
                    if (isCancelling()) {
                        log.Debug(StringResources.GetString(28670));
                        state.Stop();
                        return;
                    }
                    var backup = existingBackups.FirstOrDefault(c => c.Id == adapter.Id);

                    var handler = new NetworkAdapter(adapter);
                    var freshBackup = StartDnsLeakAvoidense(handler, existingBackup: backup, safeDns: safeDns);
                    if (freshBackup == null)
                        return;
                    // An already protected adapter returns its existing backup object, which
                    // AddRange has already put in the list, so adding it again would duplicate it.
                    if (ReferenceEquals(freshBackup, backup))
                        return;

                    // StartDnsLeakAvoidense builds the backup without an Id; RestoreDns and
                    // RepairBackups find the adapter again by this value.
                    freshBackup.Id = adapter.Id;

                    lock (syncRoot)
                        newBackups.Add(freshBackup);
                });
                log.Debug(string.Format(StringResources.GetString(6922), newBackups.Count));
                return newBackups;
            }
        }

        /// <summary>
        /// Returns the existing backup after reapplying the safe set, null when the adapter has
        /// neither IPv4 nor IPv6, or else a new backup of the servers read before the change.
        /// </summary>
        ItemFilter StartDnsLeakAvoidense(NetworkAdapter na, ItemFilter existingBackup, SafeDns safeDns) {
            using (var log = logger.GetSubLogger(StringResources.GetString(6970))) {
                na.Refresh();
                var ipv4Enabled = na.HasIPv4();
                var ipv6Enabled = na.HasIPv6();
                var debugInfo = new StringBuilder();
                debugInfo.AppendLine(string.Format(StringResources.GetString(7016), na.Name, na.AdapterGuid(), ipv4Enabled, ipv6Enabled, existingBackup != null));
                if (existingBackup != null) {
                    na.SetDnsServers(safeDns.IPv4, IpVersion.IPv4);
                    if (ipv6Enabled)
                        na.SetDnsServers(safeDns.IPv6, IpVersion.IPv6);
                    log.Debug(debugInfo.ToString());
                    return existingBackup;
                }
                if (!ipv4Enabled && !ipv6Enabled) {
                    debugInfo.AppendLine(StringResources.GetString(7122));
                    log.Warn(debugInfo.ToString());
                    return null;
                }

                // Read before any SetDnsServers call so the backup holds the servers in use before
                // protection.
                var dnsServers = na.GetDnsServerLists();
                debugInfo.AppendLine(string.Format(StringResources.GetString(7180), dnsServers));
                var backup = new ItemFilter();
                if (ipv4Enabled) {
                    na.SetDnsServers(safeDns.IPv4, IpVersion.IPv4);
                    // When HasOnlyNamedIpv4DnsServers is true, PrimaryCodes keeps its default and
                    // that default is what restore later writes.
                    if (!dnsServers.HasOnlyNamedIpv4DnsServers())
                        backup.PrimaryCodes = dnsServers.GetPreferredIpv4DnsServers().Select(a => a.ToString()).ToArray();
                }
                // IPv6 is left unchanged when the safe list is empty or holds nulls, and
                // SecondaryCodes then keeps its default.
                if (ipv6Enabled && !safeDns.IPv6.IsEmptyOrWithNulls()) {
                    na.SetDnsServers(safeDns.IPv6, IpVersion.IPv6);
                    if (!dnsServers.HasOnlyNamedIpv6DnsServers())
                        backup.SecondaryCodes = dnsServers.GetPreferredIpv6DnsServers().Select(a => a.ToString()).ToArray();
                }
                debugInfo.AppendLine(StringResources.GetString(6890) + backup.PrimaryCodes.StringJoin() + StringResources.GetString(7208) + backup.SecondaryCodes.StringJoin());
                log.Debug(debugInfo.ToString());

                return backup;
            }
        }

        /// <summary>
        /// Backups whose Id matches no current physical adapter are skipped, yet the whole list is
        /// cleared and saved, so those entries are dropped. Example: three backups with one adapter
        /// gone logs counts 3 and 2. An empty list returns without saving.
        /// </summary>
        void RestoreDns() {
            var backups = configuration.Backup.NetworkAdaptersBackup;
            if (backups.Count == 0)
                return;
            using (var log = logger.GetSubLogger(StringResources.GetString(7228))) {
                var processed = 0;
                // One snapshot of the adapters is shared by all iterations.
                var adapters = GetPhysicalAdapters();
                Parallel.ForEach(backups, backup => {
                    NetworkAdapter handler;
                    try {
                        handler = new NetworkAdapter(adapters, backup.Id);
                    }
                    catch (Exception) {
                        log.Debug(StringResources.GetString(28738) + backup.Id);
                        return;
                    }
                    // Incremented from parallel iterations, hence Interlocked.
                    Interlocked.Increment(ref processed);
                    StopDnsLeakAvoidense(handler, backup);
                });
                log.Debug(string.Format(StringResources.GetString(7250), backups.Count, processed));
                configuration.Backup.NetworkAdaptersBackup = new List<ItemFilter>();
                configuration.SaveBackup();
            }
        }

        void StopDnsLeakAvoidense(NetworkAdapter na, ItemFilter backup) {
            using (var log = logger.GetSubLogger(StringResources.GetString(7344))) {
                var debugInfo = new StringBuilder();
                debugInfo.AppendLine(na.Name + StringResources.GetString(7388) + na.AdapterGuid());
                debugInfo.Append(StringResources.GetString(6890) + backup.PrimaryCodes.StringJoin());
                // IPv4 is always written from PrimaryCodes, whatever RestoreIPv6Binding holds.
                na.SetDnsServers(backup.PrimaryCodes, IpVersion.IPv4);
                // When RestoreIPv6Binding is set, IPv6 is handled through BindingTool and not by writing
                // the saved IPv6 servers.
                if (backup.RestoreIPv6Binding) {
                    BindingTool.StartProcessWithRetry(na.AdapterGuid(), LogSeverity.Info, LogCategory.Ipv6);
                }
                else {
                    na.SetDnsServers(backup.SecondaryCodes, IpVersion.IPv6);
                    debugInfo.Append(StringResources.GetString(7208) + backup.SecondaryCodes.StringJoin());
                }
                log.Debug(debugInfo.ToString());
            }
        }

        /// <summary>
        /// Works only when a saved SafeDns with a usable IPv4 list exists; otherwise no adapter is
        /// touched and false is returned. The backups come from the caller, and the stored list is
        /// left as it is.
        /// </summary>
        bool RepairBackupsCore(IEnumerable<ItemFilter> backups) {
            var repaired = 0;
            var safeDns = configuration.Backup.SafeDns;
            if (safeDns != null && !safeDns.IPv4.IsEmptyOrWithNulls()) {
                var counter = 0;
                var adapters = GetPhysicalAdapters();
                // -1 sets no upper limit, which matches the ParallelOptions default.
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = -1 };
                Parallel.ForEach(backups, parallelOptions, backup => {
                    NetworkAdapter handler;
                    try {
                        handler = new NetworkAdapter(adapters, backup.Id);
                    }
                    catch (Exception) {
                        return;
                    }

                    // counter counts adapters that were found, repaired those where a safe server
                    // was still present and the backup was reapplied.
                    Interlocked.Increment(ref counter);
                    if (RestoreIfStillProtected(handler, backup, safeDns))
                        Interlocked.Increment(ref repaired);
                });
                if (repaired > 0)
                    logger.Debug(string.Format(StringResources.GetString(7396), counter, repaired));
            }
            return repaired > 0;
        }

        /// <summary>
        /// Looks for any safe IPv4 server among the adapter's preferred IPv4 servers by exact
        /// string match. Example: safe list holds X and the adapter lists X, so the backup is
        /// written back the same way StopDnsLeakAvoidense does it.
        /// </summary>
        bool RestoreIfStillProtected(NetworkAdapter adapter, ItemFilter backup, SafeDns safeDns) {
            var backupFound = false;
            adapter.Refresh();
            var adapterConfig = adapter.GetDnsServerLists();
            if (!adapterConfig.HasOnlyNamedIpv4DnsServers()) {
                var dnsServersv4 = adapterConfig.GetPreferredIpv4DnsServers().Select(a => a.ToString()).ToList();
                foreach (var server in safeDns.IPv4) {
                    if (!dnsServersv4.Contains(server))
                        continue;
                    logger.Debug(StringResources.GetString(7470) + adapter.AdapterGuid() + StringResources.GetString(7388) + server
                                 + StringResources.GetString(7488));
                    backupFound = true;
                    break;
                }
            }

            // IPv6 is checked only when no IPv4 match was found.
            if (!backupFound && !adapterConfig.HasOnlyNamedIpv6DnsServers()) {
                var dnsServersv6 = adapterConfig.GetPreferredIpv6DnsServers().Select(a => a.ToString()).ToList();
                foreach (var server in safeDns.IPv6) {
                    if (!dnsServersv6.Contains(server))
                        continue;
                    logger.Debug(StringResources.GetString(7470) + adapter.AdapterGuid() + StringResources.GetString(7388) + server
                                 + StringResources.GetString(7488));
                    backupFound = true;
                    break;
                }
            }

            if (backupFound) {
                adapter.SetDnsServers(backup.PrimaryCodes, IpVersion.IPv4);
                if (backup.RestoreIPv6Binding)
                    BindingTool.StartProcessWithRetry(adapter.AdapterGuid(), LogSeverity.Info, LogCategory.Ipv6);
                else
                    adapter.SetDnsServers(backup.SecondaryCodes, IpVersion.IPv6);
            }

            return backupFound;
        }

        /// <summary>
        /// Reads up to three times, 500 ms apart, and stops early once IPv4 is non-empty and, for a
        /// connected adapter, IPv6 is non-empty too. Example: connected, IPv6 empty on the first
        /// read and present on the second, so one sleep and two reads. After three reads the lists
        /// are returned even if empty.
        /// </summary>
        static SafeDns GetCurrentDns(NetworkAdapter adapter) {
            adapter.Refresh();
            var expectIPv6 = adapter.IsConnected();
            string[] dns4;
            string[] dns6;
            var retry = 0;
            while (true) {
                var adapterConfig = adapter.GetDnsServerLists();
                dns4 = adapterConfig.GetPreferredIpv4DnsServers().Select(a => a.ToString()).ToArray();
                dns6 = adapterConfig.GetPreferredIpv6DnsServers().Select(a => a.ToString()).ToArray();
                retry++;
                if ((!expectIPv6 || dns6.Length != 0) && dns4.Length != 0)
                    break;
                if (retry >= 3)
                    break;
                Thread.Sleep(500);
            }

            return new SafeDns { IPv4 = dns4, IPv6 = dns6 };
        }

        /// <summary>
        /// Only Ethernet and Wireless80211 interfaces are considered, so adapters of other types
        /// are never changed or restored.
        /// </summary>
        static NetworkInterface[] GetPhysicalAdapters() {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(c => c.NetworkInterfaceType == NetworkInterfaceType.Ethernet || c.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).ToArray();
        }
    }
}
