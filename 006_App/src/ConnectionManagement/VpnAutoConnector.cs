/*
 * Keeps an installed VPN client package in line with the latest package from an update source.
 * Checks are triggered by account changes, a service-side disconnect, or three minutes after
 * connecting when no version is stored yet. Check runs at most one update attempt at a time
 * through _checkLock and _checkTask. IsBusy turns true once an update begins and false only when
 * the current connection reports the result or starting the update fails.
 */
using Calmedor.ComLib;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ConnectionManagement {
    class VpnAutoConnector : ServiceBase, IBusyNotifier {
        object _checkTask;
        readonly object _checkLock = new object();
        /// <summary>
        /// Restarted when the stored value matches the package hash or an update is reported; null
        /// means neither has happened yet, so the next account change checks.
        /// </summary>
        Stopwatch _stopwatch;

        bool _isBusy;
        public bool IsBusy {
            get { return _isBusy; }
            private set {
                if (value == _isBusy) return;

                _isBusy = value;
                if (IsBusyChanged != null)
                    IsBusyChanged(this, value);
            }
        }
        public event EventHandler<bool> IsBusyChanged;

        public void SubscribeToEvents() {
            GetServices().ServiceInterface.AddConnectionChanged(ServiceInterface_ConnectionChanged);
            GetServices().AppSettings.Settings.AddAccountInfoChanged(Settings_AccountInfoChanged);
            GetServices().ConnectManager.ConnectionStateChanged += Connect_StateChanged;
        }

        void Connect_StateChanged(object sender, ConnectionStateEventArgs e) {
            // Clearing the stored version means the forced check cannot match the package hash, so
            // it begins an update.
            if (e.GetDisconnectReason() == DisconnectReason.ServiceDisconnected) {
                GetServices().AppSettings.Settings.SoftEtherVpnSettings.LatestVersion = null;
                GetServices().AppSettings.Save();
                Check(true);
                return;
            }

            if (e.GetState() != ConnectionState.Connected ||
                GetServices().AppSettings.Settings.SoftEtherVpnSettings.LatestVersion != null)
                return;

            GetLogger().Info(string.Format(ResourceApi.StringResources.GetString(19204), 3));
            // Runs on the thread pool so the event handler returns at once.
            Task.Run(() => CheckAfterDelayAsync());
        }

        async Task CheckAfterDelayAsync() {
            await Task.Delay(TimeSpan.FromMinutes(3));
            // State is re-read after the delay, so a connection that dropped meanwhile gets no
            // check.
            if (GetServices().ConnectManager.GetState() == ConnectionState.Connected)
                Check(false);
        }

        void Check(bool forced) {
            lock (_checkLock) {
                // IsBusy outlives _checkTask, which is cleared as soon as the update starts, so
                // this also blocks new checks while an update is still in progress.
                if (_checkTask != null || IsBusy) return;

                _checkTask = Task.Run(() => UpdateSoftEtherVpn(forced));
            }
        }

        void Settings_AccountInfoChanged(object sender, AccountApi.AccountInfo accountInfo) {
            if (!CanConnect(accountInfo)) return;

            // For example, a stopwatch started 5 hours ago gives 5 < 8 and returns; after 9 hours
            // the check proceeds.
            if (_stopwatch != null && _stopwatch.Elapsed.TotalHours < 8) return;

            Check(false);
        }

        void ServiceInterface_ConnectionChanged(object sender, DataEventArgs<ConnectionInfo> e) {
            // Moving the handler keeps only the current connection able to report updates.
            if (e.GetOldValue() != null)
                e.GetOldValue().SoftEtherVpnUpdated -= ConnectionInfo_SoftEtherVpnUpdated;

            if (e.GetNewValue() != null)
                e.GetNewValue().SoftEtherVpnUpdated += ConnectionInfo_SoftEtherVpnUpdated;
        }

        void ConnectionInfo_SoftEtherVpnUpdated(object sender, string softEtherVpnVersion) {
            GetLogger().Debug(ResourceApi.StringResources.GetString(19296) + (softEtherVpnVersion ?? ResourceApi.StringResources.GetString(19360)));

            // A null version saves nothing and leaves the stopwatch alone, but busy is still
            // cleared.
            if (softEtherVpnVersion != null) {
                GetServices().AppSettings.Settings.SoftEtherVpnSettings.LatestVersion = softEtherVpnVersion;
                GetServices().AppSettings.Save();
                _stopwatch = Stopwatch.StartNew();
            }

            IsBusy = false;
        }

        void UpdateSoftEtherVpn(bool forced) {
            try {
                var package = GetServices().GetUpdateSource().GetLatestPackage();
                if (package == null) return;

                // Equal values mean nothing to install; the stopwatch restart throttles
                // account-triggered checks for 8 hours.
                if (package.Sha256Hash == GetServices().AppSettings.Settings.SoftEtherVpnSettings.LatestVersion) {
                    _stopwatch = Stopwatch.StartNew();
                    return;
                }

                GetLogger().Debug("Updating SoftEther VPN...");
                IsBusy = true;
                try {
                    GetServices().ServiceInterface.Connection.BeginUpdateSoftEtherVpn(package.ArchiveLink, package.Sha256Hash);
                } catch {
                    IsBusy = false;
                    throw;
                }

                // Only a forced check reconnects, and only from the disconnected state.
                if (forced && GetServices().ConnectManager.GetState() == ConnectionState.Disconnected)
                    GetServices().ConnectManager.ConnectFree(GetServices().ConnectManager.GetUserName(), VpnProtocol.Auto, false, 200, 0);

                GetLogger().Debug(ResourceApi.StringResources.GetString(27384));
            } catch (Exception ex) {
                GetLogger().Error("TrialExpirationChecker.AppSettings_Loaded", ex);
            } finally {
                // Runs on early returns and errors too, freeing the slot for the next Check.
                lock (_checkLock) _checkTask = null;
            }
        }

        static bool CanConnect(AccountApi.AccountInfo info) {
            return info.CanConnect;
        }
    }
}
