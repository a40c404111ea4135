/*
 * Runs a background SoftEther VPN update when connection events call for one. A manual disconnect,
 * a disconnect with no stored hbm35339F1 value, or regained connect ability can each call
 * ScheduleUpdate. It runs at most one task, which fetches an UpdateRequest and starts
 * BeginUpdateSoftEtherVpn only when its r5SSQ1Fis7 differs from the stored value. IsBusy stays
 * true until the connection raises SoftEtherVpnUpdated, whose handler stores the new value and
 * restarts the throttling stopwatch.
 */
using App.Logging;
using Calmedor.ComLib;
using Nq491M7Gv0X28BN2sJG;
using wVTCZHMZEfvfGV1rQ1X;
using wVttLdK0MYZFTLxcCFd;
using xSG5oTTCjGPcfZaNbqO;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ceJvmdTqmqB6MBjWPrQ;
using dkGmQ1aTqr0BTPw9XxH;

namespace VpnConnectivity
{
    class SoftEtherUpdater : LoggedComponentBase, IBusyNotifier
    {
        private bool isBusy = false;
        public bool IsBusy {
            get {
                return isBusy;
            }
            // BusyChanged fires only on a real change, so setting the same value twice raises
            // nothing.
            private set {
                if(value != isBusy) {
                    isBusy = value;
                    BusyChanged?.Invoke(this, value);
                }
            }
        }

        public event EventHandler<bool> BusyChanged;

        private void OnConnectionStateChanged(object sender, Sg3uaVKJuSb2ZLNUvW6 args)
        {
            if(args.hkyp12Rqa2() == DisconnectReason.Manually) {
                // Clearing the stored value makes the next comparison fail unless r5SSQ1Fis7 is
                // also null, which forces an update.
                GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.hbm35339F1 = null;
                GetAppContext().AppSettings.Save();
                ScheduleUpdate(true);
                return;
            }

            if (args.BedpDJDjaO() != ConnectionState.Disconnected) {
                return;
            }

            if (GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.hbm35339F1 == null) {
                GetLogger().Info(string.Format(ResourceHost.ResourceStrings.qoHncRmNvC(22876), 3));

                // The delay runs off the event thread; after three minutes an update is scheduled
                // only if still disconnected.
                Task.Run(async () => {
                    await Task.Delay(TimeSpan.FromMinutes(3));

                    if (GetAppContext().ConnectManager.KIa4MYQvctD() != ConnectionState.Disconnected) {
                        return;
                    }

                    ScheduleUpdate(false);
                });
            }
        }

        private object updateTask;
        private readonly object updateTaskLock = new object();
        private void ScheduleUpdate(bool reconnect)
        {
            // Checking and assigning updateTask under one lock lets at most one task exist; the
            // finally block clears it under the same lock.
            lock (updateTaskLock) {
            if(updateTask != null) {
                return;
            }

            if (IsBusy) {
                return;
            }

            updateTask = Task.Run(() => {
                try {
                    var serviceInterface = (UpdateRequest)GetAppContext().bwWhpIC9UD().v3A4aoZOLkQ();

                    if (serviceInterface == null) {
                        return;
                    }

                    // Matching values mean nothing to do; restarting the stopwatch still holds off
                    // OnCanConnectChanged for eight hours.
                    if (serviceInterface.r5SSQ1Fis7 == GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.hbm35339F1) {
                        lastUpdateStopwatch = Stopwatch.StartNew();
                        return;
                    }

                    GetLogger().Debug(ResourceHost.ResourceStrings.qoHncRmNvC(33096));
                    IsBusy = true;
                    // Busy is cleared here only on failure; on success it stays true until
                    // OnSoftEtherVpnUpdated, blocking further scheduling meanwhile.
                    try {
                        GetAppContext().ServiceInterface.Connection.BeginUpdateSoftEtherVpn(serviceInterface.UWXSot1Da4, serviceInterface.r5SSQ1Fis7);
                    } catch {
                        IsBusy = false;
                        throw;
                    }

                    // Only the manual-disconnect path passes true, and the reconnect runs only if
                    // the state is Connected at this moment.
                    if (reconnect && GetAppContext().ConnectManager.KIa4MYQvctD() == ConnectionState.Connected) {
                        var connectManager = GetAppContext().ConnectManager;
                        connectManager.pe54MB1t8HT(connectManager.W3i4MS5xIQe(), connectManager.x6q4MIYaEPH(), VpnProtocol.SoftEtherVPN, false, 200, 0);
                    }

                    GetLogger().Debug(ResourceHost.ResourceStrings.qoHncRmNvC(33150));
                } catch (Exception exc) {
                    // Errors are logged and swallowed, so a failed attempt never stops later
                    // scheduling.
                    GetLogger().Error("Could not update SoftEtherVpn after connecting", exc);
                }
                finally {
                    lock (updateTaskLock) {
                        updateTask = null;
                    }
                }
            });
            }
        }

        private object lastUpdateStopwatch;
        private void OnCanConnectChanged(object sender, rcyckDMorIDErxyKAGA args)
        {
            if (args.CanConnect) {
                if(lastUpdateStopwatch != null) {
                    var duration = ((Stopwatch)lastUpdateStopwatch).Elapsed;

                    // A stopwatch at 7.5 hours returns here; at 8.0 hours, or when null, an update
                    // is scheduled.
                    if(duration.TotalHours < 8) {
                        return;
                    }
                }
                ScheduleUpdate(false);
            }
        }

        private void OnConnectionChanged(object sender, AwG23ITgWhQ9l5n9mah<cdwsLDaEGoatiOLQ7F1> args)
        {
            // The handler moves from the old connection to the new one, so only one connection's
            // events are heard.
            if(args.QAki0v5MZk() != null) {
                args.QAki0v5MZk().SoftEtherVpnUpdated -= OnSoftEtherVpnUpdated;
            }

            if (args.lsLHtgfmVL() != null) {
                args.lsLHtgfmVL().SoftEtherVpnUpdated += OnSoftEtherVpnUpdated;
            }
        }

        private void OnSoftEtherVpnUpdated(object sender, string value)
        {
            GetLogger().Debug("Updated Soft Ether Vpn " + (value ?? "empty"));

            // A null value keeps the stored setting and stopwatch, but busy is still cleared.
            if (value != null) {
                GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.hbm35339F1 = value;
                GetAppContext().AppSettings.Save();
                lastUpdateStopwatch = Stopwatch.StartNew();
            }

            IsBusy = false;
        }
    }
}
