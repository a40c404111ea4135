using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.VpnLib.Settings;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace wGYSm2Jy73n0Uo5dqx {
    internal class DnsLeakProtection {
        private static readonly o4lGcFWQjo1SobhwLd.Jicr2ket1tvUAKcsla BindingTool = new o4lGcFWQjo1SobhwLd.Jicr2ket1tvUAKcsla(StringResources.C2bkvge8gC(7504));
        private static readonly string[] PublicDnsIPv4 = { StringResources.C2bkvge8gC(7522), StringResources.C2bkvge8gC(7540) };
        private static readonly string[] PublicDnsIPv6 = { StringResources.C2bkvge8gC(7558), StringResources.C2bkvge8gC(7602) };

        private readonly Configuration configuration;
        private readonly Logger logger;
        private readonly object protectionLock;

        public event EventHandler<IReadOnlyCollection<DnsBackup>> DnsChanged;

        internal DnsLeakProtection(Configuration c) {
            configuration = c;
            logger = new Logger(StringResources.C2bkvge8gC(6612), StringResources.C2bkvge8gC(56));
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

        public bool RepairBackups(IEnumerable<DnsBackup> c) {
            lock (protectionLock) {
                return RepairBackupsCore(c);
            }
        }

        private void ProtectCore(Func<bool> isCancelling, SafeDns safeDns, bool usePublicDns, string vpnAdapterId) {
            using (var o = logger.GetSubLogger(StringResources.C2bkvge8gC(6652))) {
                List<DnsBackup> backups;
                if (safeDns == null) {
                    var ethAdapter = configuration.NetworkAdapters.Tw9HfDHi7G();
                    if (ethAdapter == null) {
                        o.Error(StringResources.C2bkvge8gC(6670), null);
                        return;
                    }
                    vpnAdapterId = ethAdapter.fWODZlbkup();
                    if (usePublicDns)
                        safeDns = new SafeDns { IPv4 = PublicDnsIPv4, IPv6 = PublicDnsIPv6 };
                    else
                        safeDns = GetCurrentDns(ethAdapter);
                }
                // Without IPv4 safe servers nothing is changed and no backups are written.
                if (safeDns.IPv4.Length == 0) {
                    o.Warn(StringResources.C2bkvge8gC(6712));
                    return;
                }
                if (safeDns.IPv6.IsEmptyOrWithNulls())
                    o.Debug(StringResources.C2bkvge8gC(6750));
                backups = ChangeDns(isCancelling, configuration.z6e3xmLp9k().Qma3aO9w8Q, safeDns, vpnAdapterId);
                // Listeners are notified before the configuration is saved, so they get the list
                // that is about to be stored.
                DnsChanged?.Invoke(this, backups);
                // The safe servers are stored with the backups so RepairBackupsCore can later spot
                // adapters still pointing at them.
                configuration.z6e3xmLp9k().sXR3ZMCTfj = safeDns;
                configuration.z6e3xmLp9k().Qma3aO9w8Q = backups;
                configuration.uFE3l1mD60();
            }
        }

        List<DnsBackup> ChangeDns(Func<bool> isCancelling, IReadOnlyCollection<DnsBackup> existingBackups, SafeDns safeDns, string vpnAdapterId) {
            using (var log = logger.GetSubLogger(StringResources.C2bkvge8gC(6868))) {
                log.Debug(StringResources.C2bkvge8gC(6890) + safeDns.IPv4.StringJoin());
                log.Debug(StringResources.C2bkvge8gC(6906) + safeDns.IPv6.StringJoin());
                var newBackups = new List<DnsBackup>();
                // Existing backups are copied in first so adapters protected in an earlier session
                // keep their original settings; re-protecting must never overwrite a backup with
                // the safe servers themselves.
                newBackups.AddRange(existingBackups);
                // Workers add to newBackups concurrently and List<T> is not thread-safe, so every
                // Add goes through this lock.
                var syncRoot = new object();
                Parallel.ForEach(GetPhysicalAdapters(), (adapter, state) => {
                    // The VPN adapter is skipped so its DNS is never rewritten or backed up; when
                    // safeDns was null, this id was replaced by the Ethernet adapter the servers
                    // were read from.
                    if (adapter.Id == vpnAdapterId)
                        return;
                    // Once one worker calls Stop, the others check IsStopped here and return
                    // before touching any more adapters.
                    if (state.IsStopped)
                        return;
                    if (isCancelling()) {
                        log.Debug(StringResources.C2bkvge8gC(28670));
                        state.Stop();
                        return;
                    }
                    var backup = existingBackups.FirstOrDefault(c => c.jUnHSvtx6o == adapter.Id);

                    var handler = new jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT(adapter);
                    var freshBackup = StartDnsLeakAvoidense(handler, existingBackup: backup, safeDns: safeDns);
                    if (freshBackup == null)
                        return;
                    // When the existing backup comes back, it is already in newBackups from the
                    // copy above, so adding it again would leave a duplicate entry for the
                    // adapter.
                    if (ReferenceEquals(freshBackup, backup))
                        return;

                    freshBackup.jUnHSvtx6o = adapter.Id;

                    lock (syncRoot)
                        newBackups.Add(freshBackup);
                });
                log.Debug(string.Format(StringResources.C2bkvge8gC(6922), newBackups.Count));
                return newBackups;
            }
        }

        DnsBackup StartDnsLeakAvoidense(jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT na, DnsBackup existingBackup, SafeDns safeDns) {
            using (var c = logger.GetSubLogger(StringResources.C2bkvge8gC(6970))) {
                na.XR3DComKxG();
                var ipv4Enabled = na.Nwc7tKcvat();
                var ipv6Enabled = na.YE07MKusXd();
                var debugInfo = new StringBuilder();
                debugInfo.AppendLine(string.Format(StringResources.C2bkvge8gC(7016), na.Name, na.fWODZlbkup(), ipv4Enabled, ipv6Enabled, existingBackup != null));
                // With a backup already saved, only the safe servers are reapplied and that backup
                // is returned, because the current settings may already be the safe ones.
                if (existingBackup != null) {
                    na.rJv7LDKH93(safeDns.IPv4, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V4);
                    if (ipv6Enabled)
                        na.rJv7LDKH93(safeDns.IPv6, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V6);
                    c.Debug(debugInfo.ToString());
                    return existingBackup;
                }
                // An adapter with neither protocol enabled gets no backup, so RestoreDns has
                // nothing to restore on it later.
                if (!ipv4Enabled && !ipv6Enabled) {
                    debugInfo.AppendLine(StringResources.C2bkvge8gC(7122));
                    c.Warn(debugInfo.ToString());
                    return null;
                }

                // The current configuration is read before any servers are written, so the backup
                // holds the original values and not the safe ones.
                var o = na.qLXDuO6TvA();
                debugInfo.AppendLine(string.Format(StringResources.C2bkvge8gC(7180), o));
                var backup = new DnsBackup();
                if (ipv4Enabled) {
                    na.rJv7LDKH93(safeDns.IPv4, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V4);
                    if (!o.bn7zG1QFq())
                        backup.VNLHPBK7id = o.jINxhiJfo().Select(a => a.ToString()).ToArray();
                }
                // IPv6 is left unchanged when the safe list is empty or holds nulls, and
                // pyKHh0onxO then keeps its default.
                if (ipv6Enabled && !safeDns.IPv6.IsEmptyOrWithNulls()) {
                    na.rJv7LDKH93(safeDns.IPv6, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V6);
                    if (!o.Xp1jjfgqvv())
                        backup.pyKHh0onxO = o.kjHVVBtNe().Select(a => a.ToString()).ToArray();
                }
                debugInfo.AppendLine(StringResources.C2bkvge8gC(6890) + backup.VNLHPBK7id.StringJoin() + StringResources.C2bkvge8gC(7208) + backup.pyKHh0onxO.StringJoin());
                c.Debug(debugInfo.ToString());

                return backup;
            }
        }

        void RestoreDns() {
            // Backups come from the saved configuration, so adapters changed in an earlier run can
            // still be restored after a restart.
            var backups = configuration.z6e3xmLp9k().Qma3aO9w8Q;
            if (backups.Count == 0)
                return;
            using (var log = logger.GetSubLogger(StringResources.C2bkvge8gC(7228))) {
                var processed = 0;
                var adapters = GetPhysicalAdapters();
                // A backup whose adapter can no longer be found is logged and skipped, and only
                // the ones found add to processed.
                Parallel.ForEach(backups, backup => {
                    jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT handler;
                    try {
                        handler = new jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT(adapters, backup.jUnHSvtx6o);
                    }
                    catch (Exception) {
                        log.Debug(StringResources.C2bkvge8gC(28738) + backup.jUnHSvtx6o);
                        return;
                    }
                    Interlocked.Increment(ref processed);
                    StopDnsLeakAvoidense(handler, backup);
                });
                log.Debug(string.Format(StringResources.C2bkvge8gC(7250), backups.Count, processed));
                // The list is cleared even when some adapters were not found, so those backups are
                // dropped and not retried on the next call.
                configuration.z6e3xmLp9k().Qma3aO9w8Q = new List<DnsBackup>();
                configuration.uFE3l1mD60();
            }
        }

        void StopDnsLeakAvoidense(jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT na, DnsBackup backup) {
            using (var c = logger.GetSubLogger(StringResources.C2bkvge8gC(7344))) {
                var debugInfo = new StringBuilder();
                debugInfo.AppendLine(na.Name + StringResources.C2bkvge8gC(7388) + na.fWODZlbkup());
                debugInfo.Append(StringResources.C2bkvge8gC(6890) + backup.VNLHPBK7id.StringJoin());
                na.rJv7LDKH93(backup.VNLHPBK7id, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V4);
                // When MuIHYSRIcr is set, IPv6 is handled through BindingTool and not by writing
                // the saved IPv6 servers.
                if (backup.MuIHYSRIcr) {
                    BindingTool.Run(na.fWODZlbkup(), AdapterScope.Single, NicProtocol.IPv6);
                }
                else {
                    na.rJv7LDKH93(backup.pyKHh0onxO, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V6);
                    debugInfo.Append(StringResources.C2bkvge8gC(7208) + backup.pyKHh0onxO.StringJoin());
                }
                c.Debug(debugInfo.ToString());
            }
        }

        /// <summary>
        /// This only returns true when at least one adapter still had a safe server and was set
        /// back from its backup.
        /// </summary>
        bool RepairBackupsCore(IEnumerable<DnsBackup> c) {
            var repaired = 0;
            var safeDns = configuration.z6e3xmLp9k().sXR3ZMCTfj;
            // Without stored safe servers there is nothing to compare against, so no adapter is
            // touched.
            if (safeDns != null && !safeDns.IPv4.IsEmptyOrWithNulls()) {
                var counter = 0;
                var adapters = GetPhysicalAdapters();
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = -1 };
                Parallel.ForEach(c, parallelOptions, backup => {
                    jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT handler;
                    try {
                        handler = new jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT(adapters, backup.jUnHSvtx6o);
                    }
                    catch (Exception) {
                        return;
                    }

                    Interlocked.Increment(ref counter);
                    if (RestoreIfStillProtected(handler, backup, safeDns))
                        Interlocked.Increment(ref repaired);
                });
                if (repaired > 0)
                    logger.Debug(string.Format(StringResources.C2bkvge8gC(7396), counter, repaired));
            }
            return repaired > 0;
        }

        /// <summary>
        /// An adapter counts as still protected if any IPv4 safe server, or failing that any IPv6
        /// one, shows up in its current server list; only then is the backup applied.
        /// </summary>
        bool RestoreIfStillProtected(jiogDXNK2rd1f0ea4T.QRiuiecOuVB5YAbfvT c, DnsBackup d, SafeDns e) {
            var backupFound = false;
            c.XR3DComKxG();
            var adapterConfig = c.qLXDuO6TvA();
            if (!adapterConfig.bn7zG1QFq()) {
                var dnsServersv4 = adapterConfig.jINxhiJfo().Select(a => a.ToString()).ToList();
                // Matching is done by exact string, so the same address written in a different
                // text form will not match.
                foreach (var server in e.IPv4) {
                    if (!dnsServersv4.Contains(server))
                        continue;
                    logger.Debug(StringResources.C2bkvge8gC(7470) + c.fWODZlbkup() + StringResources.C2bkvge8gC(7388) + server
                                 + StringResources.C2bkvge8gC(7488));
                    backupFound = true;
                    break;
                }
            }

            if (!backupFound && !adapterConfig.Xp1jjfgqvv()) {
                var dnsServersv6 = adapterConfig.kjHVVBtNe().Select(a => a.ToString()).ToList();
                foreach (var server in e.IPv6) {
                    if (!dnsServersv6.Contains(server))
                        continue;
                    logger.Debug(StringResources.C2bkvge8gC(7470) + c.fWODZlbkup() + StringResources.C2bkvge8gC(7388) + server
                                 + StringResources.C2bkvge8gC(7488));
                    backupFound = true;
                    break;
                }
            }

            if (backupFound) {
                c.rJv7LDKH93(d.VNLHPBK7id, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V4);
                if (d.MuIHYSRIcr)
                    BindingTool.Run(c.fWODZlbkup(), AdapterScope.Single, NicProtocol.IPv6);
                else
                    c.rJv7LDKH93(d.pyKHh0onxO, MoSlQVw8uy4KaVyjqr.gTpGFnPekMBEZ0MQGh.V6);
            }

            return backupFound;
        }

        /// <summary>
        /// The servers are read up to 3 times, 500 ms apart, which blocks for up to about 1 second
        /// while they are still empty. After the last try, whatever was read is returned, and it
        /// may be empty.
        /// </summary>
        static SafeDns GetCurrentDns(SSsMBDUQK4YCsKv3tW.Yg8yw4gRnMrFVX7RdS c) {
            c.XR3DComKxG();
            var expectIPv6 = c.riBDXXF4fY();
            string[] dns4;
            string[] dns6;
            var retry = 0;
            while (true) {
                var adapterConfig = c.qLXDuO6TvA();
                dns4 = adapterConfig.Q0y4gtbcR().Select(a => a.ToString()).ToArray();
                dns6 = adapterConfig.tg76u9R2H().Select(a => a.ToString()).ToArray();
                retry++;
                // This stops early once IPv4 servers are present and, when IPv6 is expected, IPv6
                // servers are present too.
                if ((!expectIPv6 || dns6.Length != 0) && dns4.Length != 0)
                    break;
                if (retry >= 3)
                    break;
                Thread.Sleep(500);
            }

            return new SafeDns { IPv4 = dns4, IPv6 = dns6 };
        }

        /// <summary>
        /// Only wired and Wi-Fi interfaces are kept; every other interface type is never changed or
        /// backed up.
        /// </summary>
        static NetworkInterface[] GetPhysicalAdapters() {
            return TmXITZGHXqp1t95pivB.iqyslrG3JBJZGfMIjEp.M0L35lkOZg()
                .Where(c => c.NetworkInterfaceType == NetworkInterfaceType.Ethernet || c.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).ToArray();
        }
    }
}
