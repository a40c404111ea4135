/*
 * Serves as the base view model for a VPN connection screen, mirroring the connect manager's state
 * into bindable properties and commands. State events from the manager are marshalled onto the UI
 * dispatcher; entering CONNECTED starts a stopwatch and timer for the elapsed-time text, and each
 * CONNECTED or DISCONNECTED event schedules a public IP refresh whose result comes back through
 * the IP fetcher's event. Switching servers while connected is done in two steps: a disconnect,
 * then a connect from the state handler once DISCONNECTED arrives, coordinated by shared flags.
 * Notifications go through CurrentNotificationVM, which disposes the one it replaces, and Dispose
 * detaches the handlers from the context services.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.Core.Backend.Api;

namespace ConnectionViewModels
{
    /// <summary>
    /// Derived classes can override OnSelectedServerChanged, OnUserConfigurationChanged, the
    /// state-change handler, TryConnectToServerAsync, ValidateBeforeConnect and ConnectionTime to
    /// extend the base behaviour.
    /// </summary>
    internal abstract class ConnectionViewModel : ED9I3B3ndhKHohcDyg.ViewModelBase
    {
        #region Fields
        /// <summary>
        /// ShowConnectionNotification skips any reason in this set. OnNotificationFailed adds the
        /// notification's reason when the failure args' check returns false.
        /// </summary>
        private readonly HashSet<string> _shownMessages;
        /// <summary>
        /// Guards RunStartupCheck so its body runs only the first time NoDataReason becomes None.
        /// </summary>
        private bool _startupCheckDone;
        private ConnectionState _connectionState;
        private bool _updatingIP;
        private object _ipAddress;
        private object _countryFlag;
        protected readonly object _logger;
        private object _country;
        /// <summary>
        /// TryConnectToServerAsync sets this when it has to disconnect first. The next DISCONNECTED
        /// state event clears it and connects to the newly selected server.
        /// </summary>
        private bool _connectAfterDisconnect;
        /// <summary>
        /// Holds the changeCurrent value that the delayed connect uses once the pending disconnect
        /// completes.
        /// </summary>
        private bool _changeCurrentOnReconnect;
        /// <summary>
        /// Runs only while the state is CONNECTED. Each tick raises a property change so the
        /// elapsed-time text re-reads the stopwatch.
        /// </summary>
        private readonly DispatcherTimer _connectionTimer;
        private Calmedor.Core.NoDataReason? _noDataReason;
        private object _currentNotificationVM;
        /// <summary>
        /// A Stopwatch created fresh each time the timer starts on entering CONNECTED;
        /// ConnectionTime reads it.
        /// </summary>
        protected object _connectionWatch;
        /// <summary>
        /// Combined with the current state in CanConnectDisconnect. The command clears it before
        /// acting, and any state change sets it back.
        /// </summary>
        private bool _canConnectDisconnect;
        private bool _isInstallingSoftEtherVpnDriver;
        private NetworkInfo _selectedServer;
        private bool _showRateConnection;
        /// <summary>
        /// Counts DISCONNECTED events that are not followed by an automatic reconnect; it wraps
        /// back to zero at five.
        /// </summary>
        private byte _disconnectCount;
        /// <summary>
        /// Set on CONNECTED and cleared after every counted DISCONNECTED, so it tells whether a
        /// connection happened since the previous disconnect.
        /// </summary>
        private bool _wasConnected;
        private object _faMessageVM;
        private readonly tsWtC4vv4phC8N5bypO.ilQiWnvjGJ38X1PDJ84 _notificationProvider;
        private readonly BBkujoTYcWcHRj9ZLs8.BP5t2KT9Z19cmYJhHaD _trafficIndicatorVM;
        private readonly m3ZxF5SIxVddaj1kpap.dbgAA3S1TVDGuoYs2u1 _navigationVM;
        private readonly ICommand _commandConnectDisconnect;
        private readonly ICommand _commandBecomePro;
        #endregion

        public bool HasFaMessage => FaMessageVM != null;
        public shPUuZTT2Y6cfsB05MW.o1bi6xTSIpUNMBdFuLU FaMessageVM => (shPUuZTT2Y6cfsB05MW.o1bi6xTSIpUNMBdFuLU)_faMessageVM;
        public ICommand CommandRateShowFeedback { get; }
        public ICommand CommandRateShowReview { get; }

        public bool ShowRateConnection
        {
            get => _showRateConnection;
            // Also assigned from a System.Threading.Timer callback, which runs on a thread-pool
            // thread rather than the dispatcher.
            set => SetProperty(ref _showRateConnection, value, GetResourceString(10250), null);
        }

        /// <summary>
        /// Returns the notification provider field. Callers use it to get notification factories
        /// and the reconnect actions for changed settings.
        /// </summary>
        public tsWtC4vv4phC8N5bypO.ilQiWnvjGJ38X1PDJ84 GetConnectManager() => _notificationProvider;

        public bool HasUnreadMessages => UnreadMessagesCount > 0;
        /// <summary>
        /// Recounts unread messages on every read. RaiseUnreadChanged tells bindings when to read
        /// it again.
        /// </summary>
        public int UnreadMessagesCount => Context.MessageCenter.Messages.Count(n => !n.Message.IsRead);

        public BBkujoTYcWcHRj9ZLs8.BP5t2KT9Z19cmYJhHaD TrafficIndicatorVM => _trafficIndicatorVM;

        public m3ZxF5SIxVddaj1kpap.dbgAA3S1TVDGuoYs2u1 NavigationVM => _navigationVM;

        public ICommand CommandConnectDisconnect => _commandConnectDisconnect;

        public ICommand CommandBecomePro => _commandBecomePro;

        /// <summary>
        /// A server chosen through TryConnectToServerAsync takes precedence; otherwise the
        /// context's current server is used.
        /// </summary>
        protected NetworkInfo GetSelectedServer() => _selectedServer ?? Context.KPrrFmoRNx().Current;

        /// <summary>
        /// Falls back in order: the selected server's name, then the saved display name, then null
        /// when a server id is stored. Only when the stored id is -1 does the last call provide the
        /// name.
        /// </summary>
        public string SelectedServerDisplayName
        {
            get
            {
                NetworkInfo selectedServer = GetSelectedServer();
                if (selectedServer != null)
                    return selectedServer.DisplayName;

                string displayName = Context.AppSettings.Settings.SelectedServerDisplayName;
                if (displayName != null)
                    return displayName;

                if (Context.AppSettings.Settings.xnst2fg846 != -1)
                    return null;

                return Context.KPrrFmoRNx().WjNz3i9SK1().Invoke();
            }
        }

        public Uri SelectedServerFlag
        {
            get
            {
                NetworkInfo selectedServer = GetSelectedServer();
                string uriString = (selectedServer != null) ? selectedServer.Flag : null;
                // With no selected server, a null string is passed to the resolver.
                return (Uri)pqi1A5XCouE9o8V2rd.mGldCAMX7TRX6JMLEK.ResolveResourceUri(uriString);
            }
        }

        /// <summary>
        /// Every real change raises seven property notifications and re-enables the
        /// connect/disconnect command. This releases a command that was disabled before a connect
        /// or disconnect once the manager reports the new state.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get => _connectionState;
            private set
            {
                // Repeated identical states return here, so they neither raise notifications nor
                // re-enable the command.
                if (value == _connectionState)
                    return;

                _connectionState = value;
                RaisePropertyChanged(GetResourceString(4918));
                RaisePropertyChanged(GetResourceString(10290));
                RaisePropertyChanged(GetResourceString(10332));
                RaisePropertyChanged(GetResourceString(8282));
                RaisePropertyChanged(GetResourceString(10364));
                RaisePropertyChanged(GetResourceString(10428));
                RaisePropertyChanged(GetResourceString(10454));
                SetCanConnectDisconnect(true);
            }
        }

        public bool IsConnected => this.ConnectionState == ConnectionState.CONNECTED;
        public bool IsDisconnected => this.ConnectionState == ConnectionState.DISCONNECTED;
        /// <summary>
        /// Stays false while disconnecting, whatever the flag holds.
        /// </summary>
        public bool CanConnectDisconnect => _canConnectDisconnect && this.ConnectionState != ConnectionState.DISCONNECTING;
        public bool IsBusy => (this.ConnectionState == ConnectionState.CONNECTING) ? true : this.ConnectionState.Equals(ConnectionState.DISCONNECTING);

        public string ConnectionStateText => this.GetConnectionStateResource()?.ToString();

        /// <summary>
        /// Null unless CONNECTED with a running watch. For example, 1 day 2 hours elapsed uses the
        /// first resource format, while 45 minutes uses the second.
        /// </summary>
        public virtual string ConnectionTime
        {
            get
            {
                if (this.ConnectionState != ConnectionState.CONNECTED)
                    return null;

                var watch = (Stopwatch)_connectionWatch;
                if (watch == null)
                    return null;

                TimeSpan elapsed = watch.Elapsed;
                string prefix = GetResourceString(10486);

                return prefix + ((elapsed.Days > 0) ?
                    elapsed.ToString(GetResourceString(10494)) :
                    elapsed.ToString(GetResourceString(10526)));
            }
        }

        /// <summary>
        /// CONNECTING gets its own text when the protocol is SoftEther and the SoftEther updater is
        /// busy. Any state outside the four cases returns null, which makes ConnectionStateText
        /// null.
        /// </summary>
        private Calmedor.Common.Localization.ResourceName GetConnectionStateResource()
        {
            switch (this.ConnectionState)
            {
                case ConnectionState.DISCONNECTED:
                    return Calmedor.Localization.ResourceNames.MainForm_ConnectionState_Disconnected;
                case ConnectionState.CONNECTING:
                    if (Context.ConnectManager.fuXzJo3JXd() == VpnProtocol.SoftEther && Context.SoftEtherVpnUpdater.IsBusy)
                        return Calmedor.Localization.ResourceNames.MainForm_ConnectionState_ConnectingInstallingSoftEther;
                    return Calmedor.Localization.ResourceNames.MainForm_ConnectionState_Connecting;
                case ConnectionState.CONNECTED:
                    return Calmedor.Localization.ResourceNames.MainForm_ConnectionState_Connected;
                case ConnectionState.DISCONNECTING:
                    return Calmedor.Localization.ResourceNames.MainForm_ConnectionState_Disconnecting;
            }

            return null;
        }

        /// <summary>
        /// Counts as expired only when the user data says connecting is not allowed and the second
        /// flag is false.
        /// </summary>
        public bool IsPlanExpired
        {
            get
            {
                var userData = (pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW)BaseWindowVM.Context.AppSettings.Settings.csVQj6wCll;
                if (userData.CanConnect)
                    return false;

                return !userData.tRfYUcIoNf;
            }
        }

        public bool UpdatingIP
        {
            get => _updatingIP;
            private set => SetProperty(ref _updatingIP, value, GetResourceString(10550), null);
        }

        public string IPAddress
        {
            get => (string)_ipAddress;
            private set => SetProperty(ref _ipAddress, value, nameof(IPAddress), null);
        }

        public Uri CountryFlag
        {
            get => (Uri)_countryFlag;
            private set => SetProperty(ref _countryFlag, value, nameof(CountryFlag), null);
        }

        public string Country
        {
            get => (string)_country;
            private set => SetProperty(ref _country, value, nameof(Country), null);
        }

        /// <summary>
        /// The first two plan entries are checked before the third, so the upgrade text wins when
        /// both kinds exist. If none of the three is set, the result is null.
        /// </summary>
        public string UpgradeButtonText
        {
            get
            {
                var userData = (pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW)Context.AppSettings.Settings.csVQj6wCll;
                var plans = (zqAgIciutw9jGxS5WqJ.vYmKuPiHVSCTnW0GLYq)userData.I2EY9EhC9V;

                if (plans.F1WYjVEJYN != null || plans.aDRY4clvB3 != null)
                    return Calmedor.Localization.ResourceNames.UpgradeYourPlan.ToString();
                if (plans.CAJ97Jgb2K != null)
                    return Calmedor.Localization.ResourceNames.ExtendYourPlan.ToString();
                return null;
            }
        }

        /// <summary>
        /// Each change is logged, and each reason sets its own notification. None clears the
        /// notification and runs the one-time startup check, and null clears it as well.
        /// </summary>
        public Calmedor.Core.NoDataReason? NoDataReason
        {
            get => _noDataReason;
            set
            {
                if (Equals(value, _noDataReason)) return;
                _noDataReason = value;
                RaisePropertyChanged(GetResourceString(10618));

                if (value != null) switch ((Calmedor.Core.NoDataReason)value)
                    {
                        case Calmedor.Core.NoDataReason.Internet:
                            CurrentNotificationVM = GetConnectManager().QtxGGXRLRa();
                            break;
                        case Calmedor.Core.NoDataReason.ApiIsNotReachable:
                            CurrentNotificationVM = GetConnectManager().afFG2J8xD5();
                            break;
                        case Calmedor.Core.NoDataReason.ReachingApi:
                            // A new timer is created every time ReachingApi is set. It stops
                            // itself after the first tick and shows its notification only if the
                            // reason is still ReachingApi three seconds later.
                            var timer = new DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(3)
                            };
                            timer.Tick += (sender, args) =>
                            {
                                timer.Stop();
                                if (_noDataReason == Calmedor.Core.NoDataReason.ReachingApi)
                                    CurrentNotificationVM = GetConnectManager().I2iGVmTlAF();
                            };
                            timer.Start();
                            break;
                        case Calmedor.Core.NoDataReason.TokenError:
                            CurrentNotificationVM = GetConnectManager().mXmGg7Y9EY();
                            break;
                        case Calmedor.Core.NoDataReason.None:
                            CurrentNotificationVM = null;
                            RunStartupCheck();
                            break;
                    }
                else
                    CurrentNotificationVM = null;

                ((ILogger)_logger).Debug(string.Format(GetResourceString(10646), value));
            }
        }

        /// <summary>
        /// The outgoing notification is disposed when it implements IDisposable. Assigning the same
        /// instance returns early, so it is not disposed.
        /// </summary>
        public cP8pHHTNUmvwXLeylOP.bSRNHgTlaT1K4nRNm2H CurrentNotificationVM
        {
            get => (cP8pHHTNUmvwXLeylOP.bSRNHgTlaT1K4nRNm2H)_currentNotificationVM;
            set
            {
                if (Equals(value, _currentNotificationVM)) return;
                if (_currentNotificationVM is IDisposable disposable) disposable.Dispose();
                _currentNotificationVM = value;
                RaisePropertyChanged(GetResourceString(10684));
                RaisePropertyChanged(GetResourceString(10730));
                RaisePropertyChanged(GetResourceString(10764));
            }
        }

        public bool HasNotification => CurrentNotificationVM != null;

        public bool IsWarningNotification
        {
            get
            {
                var notification = CurrentNotificationVM;
                if (notification == null) return false;
                return notification.IsWarning;
            }
        }

        /// <summary>
        /// Reads as false outside CONNECTING even though the stored flag keeps the updater's last
        /// value.
        /// </summary>
        public bool IsInstallingSoftEtherVpnDriver
        {
            get
            {
                return ConnectionState == ConnectionState.CONNECTING ?
                    _isInstallingSoftEtherVpnDriver : false;
            }
            private set => SetProperty(ref _isInstallingSoftEtherVpnDriver, value, GetResourceString(10364), null);
        }

        /// <summary>
        /// Passes null event args; only the two unread-message properties are refreshed.
        /// </summary>
        private void OnMessageAdded(object sender, YY9EYt4hxsFWW0oSgBq.NuPmVc4njfFJ8xD5LXm message) => OnMessagesChanged(sender, null);

        internal void RaiseUnreadChanged()
        {
            RaisePropertyChanged(GetResourceString(10810));
            RaisePropertyChanged(GetResourceString(10848));
        }

        private void OnMessagesChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            RaiseUnreadChanged();
        }

        /// <summary>
        /// Raises the change notification even when the value is unchanged.
        /// </summary>
        private void SetCanConnectDisconnect(bool value)
        {
            _canConnectDisconnect = value;
            RaisePropertyChanged(GetResourceString(10890));
        }

        /// <summary>
        /// Does nothing when disconnected. Otherwise the manager returns a notification factory and
        /// a reason, and the notification is shown with autoClose set.
        /// </summary>
        private void OnSettingRequiringNewConnectionChanged(object sender, EventArgs args)
        {
            Func<cP8pHHTNUmvwXLeylOP.bSRNHgTlaT1K4nRNm2H> func;
            string failedReason;

            if (ConnectionState == ConnectionState.DISCONNECTED)
                return;

            func = this.GetConnectManager().ReconnectForSettingsOnlyNewConnection(out failedReason);
            this.ShowConnectionNotification(failedReason, func, true);
        }

        /// <summary>
        /// Same flow as the new-connection handler, using the manager's other reconnect call.
        /// </summary>
        private void OnSettingRequiringReconnectChanged(object sender, EventArgs args)
        {
            Func<cP8pHHTNUmvwXLeylOP.bSRNHgTlaT1K4nRNm2H> func;
            string failedReason;

            if (ConnectionState == ConnectionState.DISCONNECTED)
                return;

            func = this.GetConnectManager().a2wGLuPmVc(out failedReason);
            this.ShowConnectionNotification(failedReason, func, true);
        }

        /// <summary>
        /// Will be called when <see cref="_selectedServer"/> is changed.
        /// </summary>
        protected virtual void OnSelectedServerChanged()
        {
            // Refresh Selected Server Display Names
            RaisePropertyChanged(GetResourceString(10934));
            RaisePropertyChanged(GetResourceString(10988));
        }

        private void OnCurrentServerChanged(object sender, NetworkInfo server) => OnSelectedServerChanged();

        private void OnAccountDataLoaded(object sender, gV2JWB47wG1nw6sRLBh.DamNjm4m6j9XSkGOC6u args) => RefreshTrafficIndicator();

        /// <summary>
        /// Passes no TrafficInfo, so UpdateTrafficIndicator logs its shorter format.
        /// </summary>
        private void RefreshTrafficIndicator()
        {
            var trafficSettings = (eTJPmODXppp2DyaoI7P.PRSnS6DMRcPpkbSQi6q)Context.AppSettings.Settings.iKmQd2PxKW;
            UpdateTrafficIndicator(trafficSettings.AEbZcTfKap, trafficSettings.JZ7NmJfayD, null);
        }

        /// <summary>
        /// Will be called when user configuration changed.
        /// </summary>
        protected virtual void OnUserConfigurationChanged(object sender, pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW userData)
        {
            RaisePropertyChanged(GetResourceString(11028));
            RaisePropertyChanged(GetResourceString(11066));
            RaisePropertyChanged(GetResourceString(11092));
            RefreshTrafficIndicator();
        }

        /// <summary>
        /// The state text depends on the updater's busy flag during CONNECTING, so it is refreshed
        /// through the dispatcher invoker before the flag is stored.
        /// </summary>
        private void OnSoftEtherUpdaterBusyChanged(object sender, bool isBusy)
        {
            ((Ip4XoL41lcZefBsIOA.G5kRErWtqmngp3rrLC)XSdlHHvJSikJqaDpNB.DrlMNljNVY6gm0EZCj.Current).Invoke(new Action(RefreshConnectionStateText));
            IsInstallingSoftEtherVpnDriver = isBusy;
        }

        protected override void OnLanguageChanged(object sender, EventArgs args)
        {
            base.OnLanguageChanged(sender, args);
            ((Ip4XoL41lcZefBsIOA.G5kRErWtqmngp3rrLC)XSdlHHvJSikJqaDpNB.DrlMNljNVY6gm0EZCj.Current).Invoke(new Action(RefreshConnectionStateTextOnLanguageChange));
            ((Calmedor.ViewModels.TrafficIndicatorVM)(object)TrafficIndicatorVM).yWR4iTJdIZ();
        }

        /// <summary>
        /// Once the manager stops being busy, the public IP is fetched again after one second.
        /// </summary>
        private void OnConnectManagerBusyChanged(object sender, bool isBusy)
        {
            if (!isBusy)
                UpdateIpAddress(1000);
        }

        /// <summary>
        /// Will be called when <see cref="ConnectionState"/> is changed.
        /// </summary>
        protected virtual async void OnConnectManagerOnConnectionStateChanged(object sender, aGbppBW0IrHmFyoBSdS.ekMwYTWUF9rT4aTPUSK args)
        {
            // The property is set through the dispatcher invoker because this event can be raised
            // off the UI thread.
            ConnectionState state = args.qcFgHlqZjf();
            ((Ip4XoL41lcZefBsIOA.G5kRErWtqmngp3rrLC)XSdlHHvJSikJqaDpNB.DrlMNljNVY6gm0EZCj.Current).Invoke<ConnectionState>(() => ConnectionState = state);

            // The stopwatch restarts only when the timer is not already running, so repeated
            // CONNECTED events do not reset the elapsed time.
            if (state != ConnectionState.CONNECTED)
            {
                _connectionTimer.Stop();
            }
            else if (!_connectionTimer.IsEnabled)
            {
                _connectionWatch = Stopwatch.StartNew();
                _connectionTimer.Start();
            }

            if (state == ConnectionState.DISCONNECTED)
            {
                // A pending server switch returns here. It skips the disconnect counter, the
                // _wasConnected reset and the IP refresh, and the connect's own state events
                // handle those.
                if (_connectAfterDisconnect)
                {
                    _connectAfterDisconnect = false;
                    await ConnectAsync(true, _changeCurrentOnReconnect, false, false);
                    return;
                }

                _disconnectCount++;
                // For example, on the fifth counted DISCONNECTED event after a connection, with
                // RateConnection enabled, the rating prompt is shown two seconds later, and only
                // if the manager still reports DISCONNECTED.
                if (_disconnectCount == 5)
                {
                    _disconnectCount = 0;
                    if (_wasConnected && Context.AppSettings.Settings.RateConnection)
                    {
                        // The variable is declared first so the one-shot callback (period -1) can
                        // capture it and dispose its own timer.
                        System.Threading.Timer rateTimer = null;
                        rateTimer = new System.Threading.Timer(_ =>
                        {
                            if (Context.ConnectManager.XYozs9XNDR() == ConnectionState.DISCONNECTED)
                                ShowRateConnection = true;
                            rateTimer.Dispose();
                        }, null, (long)TimeSpan.FromSeconds(2d).TotalMilliseconds, -1L);
                    }
                }

                _wasConnected = false;
                UpdateIpAddress(1000);
            }
            else if (state == ConnectionState.CONNECTED)
            {
                _wasConnected = true;
                UpdateIpAddress(1000);
            }
        }

        #region Notifications

        /// <summary>
        /// Shows the notification created by <paramref name="factory"/>, at most once per session for the same <paramref name="reason"/>.
        /// </summary>
        private void ShowConnectionNotification(string reason, Func<cP8pHHTNUmvwXLeylOP.bSRNHgTlaT1K4nRNm2H> factory, bool autoClose = true)
        {
            // The reason is checked before the factory runs, so a skipped reason never builds a
            // notification.
            if (_shownMessages.Contains(reason)) return;
            var notification = (vlGBo1v45k4TSvJcqlB.zxIaxhvWAISB3jTJNlY)(object)factory();
            // Subscribes OnNotificationFailed, which unsubscribes itself and clears the current
            // notification.
            notification.EGWGqEwMHZ(new EventHandler<YjbCJTvDmhT6rbaY768.LAnPYXvBTKH9TrO3VQo>(OnNotificationFailed));
            // When autoClose is true, HpVGZTVJe0 is called with 5 before the notification is
            // shown.
            if (autoClose) notification.HpVGZTVJe0(5d);
            CurrentNotificationVM = notification;
        }

        private void ShowOutdatedVersionNotification()
        {
            ((bLx9PD8HJqjdsssntp.TsY7A2oewYLQyjhosp)BaseWindowVM.PricingPages).HMyL3OnXd0();
        }

        /// <summary>
        /// Updates the displayed IP address and location.
        /// </summary>
        private void OnIpInfoUpdated(object sender, lVV6AXBDi14hfv1ReUZ.XEGUZpBBFyY5e1WFEm1 info)
        {
            // Info whose address equals that resource string is ignored, and UpdatingIP keeps its
            // true value until a later update arrives.
            if ((string)info.IPAddress == GetResourceString(10154))
                return;

            // A failure resolving the flag or country clears both values, but the address below is
            // still shown.
            UpdatingIP = false;
            try
            {
                CountryFlag = (Uri)pqi1A5XCouE9o8V2rd.mGldCAMX7TRX6JMLEK.ResolveResourceUri(info.ogXl4Watkm().ToLower());
                Country = (string)info.M4UlG0Visa();
            }
            catch
            {
                CountryFlag = null;
                Country = null;
            }

            IPAddress = (string)info.IPAddress;
        }

        /// <summary>
        /// Refreshes the public IP information after the given delay.
        /// </summary>
        private void UpdateIpAddress(int delay = 1000)
        {
            // UpdatingIP is set at once. The sleep and the fetch run on a thread-pool thread, and
            // the result arrives through OnIpInfoUpdated.
            UpdatingIP = true;
            Task.Run(() =>
            {
                Thread.Sleep(delay);
                Context.IPFetcher.Jclz9LwO0N(true, true);
            });
        }

        /// <summary>
        /// Selects a server and connects to it, disconnecting first if needed.
        /// </summary>
        /// <param name="server">Server to connect</param>
        /// <param name="changeCurrent">Should this connect the server or just set the server for connect later?</param>
        public virtual async Task TryConnectToServerAsync(NetworkInfo server, bool changeCurrent)
        {
            // The selection is stored and announced before connecting, so GetSelectedServer
            // returns the new server for both branches.
            _selectedServer = server;
            if (changeCurrent)
                Context.KPrrFmoRNx().Current = server;

            OnSelectedServerChanged();

            if (Context.ConnectManager.XYozs9XNDR() == ConnectionState.DISCONNECTED)
            {
                _connectAfterDisconnect = false;
                await ConnectAsync(true, changeCurrent, false, false);
            }
            else
            {
                // Already connected or busy: the code disconnects now and sets the flags, and the
                // state handler connects once DISCONNECTED arrives.
                _connectAfterDisconnect = true;
                _changeCurrentOnReconnect = changeCurrent;
                await ConnectAsync(false, true, false, false);
            }
        }

        /// <summary>
        ///   Connects to the selected server or disconnects.
        /// </summary>
        public async Task ConnectAsync(bool connect, bool changeCurrent = true, bool ignoreBwSpent = false, bool ignoreUnlimitedFreeCheck = false)
        {
            // The disconnect path leaves the command state alone; the state change that follows
            // re-enables it.
            if (!connect)
            {
                await Context.ConnectManager.iwPzxea8QH(false);
                return;
            }

            ConnectionState state = Context.ConnectManager.XYozs9XNDR();
            // Refuses to connect unless the manager reports DISCONNECTED and only logs a warning.
            if (state != ConnectionState.DISCONNECTED)
            {
                ((ILogger)_logger).Warn(string.Format(GetResourceString(26448), state));
                return;
            }

            // A failed validation produces no state change, so the command is re-enabled here.
            if (!ValidateBeforeConnect(ignoreBwSpent, ignoreUnlimitedFreeCheck))
            {
                SetCanConnectDisconnect(true);
                return;
            }

            NetworkInfo networkInfo = GetSelectedServer();
            // Saves the server id and display name; SelectedServerDisplayName reads these when no
            // server is selected.
            if (changeCurrent)
            {
                Context.AppSettings.Settings.xnst2fg846 = networkInfo.QPW6nXXxUF;
                Context.AppSettings.Settings.SelectedServerDisplayName = networkInfo.DisplayName;
                Context.AppSettings.Save();
            }

            // When the manager reports that the connect did not start, no state event will
            // re-enable the command, so it is re-enabled here.
            bool started = await Context.ConnectManager.a5lzjM2Hm7((string)networkInfo.OQ36Xb6ygA, Context.AppSettings.Settings.uWobos5xM6, false, 0, default(int?));
            if (!started)
                SetCanConnectDisconnect(true);
        }

        /// <summary>
        /// The base check only blocks expired plans, opening a pricing page through PricingPages.
        /// Overrides receive the two ignore flags from ConnectAsync.
        /// </summary>
        protected virtual bool ValidateBeforeConnect(bool ignoreRanOut, bool ignoreVpnLocationUnlimitedFreeWarning)
        {
            if (this.IsPlanExpired)
            {
                ((bLx9PD8HJqjdsssntp.TsY7A2oewYLQyjhosp)BaseWindowVM.PricingPages).yuQLGYgxRZ();
                return false;
            }
            return true;
        }

        public string AccountType => ((kwt57fKCUAQwQ0aaZpA.JyUDW5KYuVVUmFecltu)((pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW)Context.AppSettings.Settings.csVQj6wCll).XGBYq7iuqi).CbWCfiReBH;

        /// <summary>
        /// Runs once. An expired plan opens the pricing page, and the manager check can return
        /// early before the command is enabled. Otherwise the IP is fetched with no delay and the
        /// command is enabled.
        /// </summary>
        private void RunStartupCheck()
        {
            if (_startupCheckDone)
                return;
            _startupCheckDone = true;
            // The plan is expired
            if (IsPlanExpired)
                ((bLx9PD8HJqjdsssntp.TsY7A2oewYLQyjhosp)BaseWindowVM.PricingPages).yuQLGYgxRZ();

            if (Context.ConnectManager.N4AzyutIaD())
                return;

            UpdateIpAddress(0);
            this.SetCanConnectDisconnect(true);
        }

        /// <summary>
        /// Updates the traffic indicator and returns the traffic spent before the last update.
        /// </summary>
        protected int UpdateTrafficIndicator(int e, int i, TrafficInfo o = null)
        {
            int trafficSpentBeforeLastUpdate;
            double vpnTimeSpentSinceLastUpdate;

            ((Calmedor.ViewModels.TrafficIndicatorVM)(object)this.TrafficIndicatorVM).kvd4KTPCd7(e, i, out trafficSpentBeforeLastUpdate, out vpnTimeSpentSinceLastUpdate);

            ((ILogger)_logger).Debug(o == null ?
                string.Format(GetResourceString(11312), vpnTimeSpentSinceLastUpdate, e) :
                string.Format(GetResourceString(11122), new object[]
                {
                        o.CurrentTrafficIn, o.CurrentTrafficOut,
                        o.AddedTrafficSinceLastUpdateIn, o.AddedTrafficSinceLastUpdateOut,
                        vpnTimeSpentSinceLastUpdate, e
                }));

            return trafficSpentBeforeLastUpdate;
        }

        /// <summary>
        /// Unsubscribes first so the notification no longer calls back. Clearing
        /// CurrentNotificationVM disposes the notification if it is IDisposable.
        /// </summary>
        private void OnNotificationFailed(object sender, YjbCJTvDmhT6rbaY768.LAnPYXvBTKH9TrO3VQo args)
        {
            var notification = (vlGBo1v45k4TSvJcqlB.zxIaxhvWAISB3jTJNlY)sender;
            notification.DpIG1SR4ds(new EventHandler<YjbCJTvDmhT6rbaY768.LAnPYXvBTKH9TrO3VQo>(OnNotificationFailed));
            if (!args.tj9GtXSkGO())
                _shownMessages.Add((string)notification.diaGY9LiFL());
            CurrentNotificationVM = null;
        }

        /// <summary>
        /// Cleanup runs only when disposing is true. Clearing the notification disposes it, and
        /// then each context event handler is detached.
        /// </summary>
        protected override void Dispose(bool e)
        {
            base.Dispose(e);
            if (!e)
                return;

            CurrentNotificationVM = null;
            Context.ConnectManager.ConnectionStateChanged -= OnConnectManagerOnConnectionStateChanged;
            Context.ConnectManager.lBUzwLa72j(new EventHandler<bool>(OnConnectManagerBusyChanged));
            Context.IPFetcher.MIpztZL0x9(new EventHandler<lVV6AXBDi14hfv1ReUZ.XEGUZpBBFyY5e1WFEm1>(OnIpInfoUpdated));
            Context.MessageCenter.CmZhUBfRho(new EventHandler<YY9EYt4hxsFWW0oSgBq.NuPmVc4njfFJ8xD5LXm>(OnMessageAdded));
            ((INotifyCollectionChanged)Context.MessageCenter.Messages).CollectionChanged -= OnMessagesChanged;
            Context.SoftEtherVpnUpdater.J3bzpijJXH(new EventHandler<bool>(OnSoftEtherUpdaterBusyChanged));
            Context.AppSettings.Settings.LCoQAobhGn(new EventHandler<pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW>(OnUserConfigurationChanged));
            Context.AccountDataLoader.ulMzKquUyI(new EventHandler<gV2JWB47wG1nw6sRLBh.DamNjm4m6j9XSkGOC6u>(OnAccountDataLoaded));
            Context.KPrrFmoRNx().P9MzQVAkQh(new EventHandler<NetworkInfo>(OnCurrentServerChanged));
            Context.AppSettings.Settings.q68QZUNtNT(new EventHandler(OnSettingRequiringReconnectChanged));
            Context.AppSettings.Settings.rRxQYWpw6B(new EventHandler(OnSettingRequiringNewConnectionChanged));
        }

        /// <summary>
        /// Raises the change for one property on every timer tick, and that property is raised
        /// again on the next tick.
        /// </summary>
        private void OnConnectionTimerTick(object sender, EventArgs args) => RaisePropertyChanged(GetResourceString(10332));

        private void ExecuteShowOutdatedVersion(object parameter)
        {
            ShowOutdatedVersionNotification();
        }

        /// <summary>
        /// The command is disabled before the async call so it cannot run again until a state
        /// change or a failure path re-enables it. The manager's current state decides between
        /// connect and disconnect.
        /// </summary>
        private async void ExecuteConnectDisconnect(object parameter)
        {
            SetCanConnectDisconnect(false);
            await ConnectAsync(Context.ConnectManager.XYozs9XNDR() == ConnectionState.DISCONNECTED, true, false, false);
        }

        private void ExecuteOpenFeedbackLink(object parameter)
        {
            var links = (l59mxUiJGJxRZ9i00i5.vksOVfiabcX1eDZ8FyQ)((pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW)Context.AppSettings.Settings.csVQj6wCll).LURYpDy7R6;
            It2Q1s4kqxbjqn9nj6U.wZbb0p45iWk3tWiJwih.GpLTZl4OUh(links.QBi9RqssXY);
        }

        /// <summary>
        /// The feedback command is unavailable while the feedback link is null or empty.
        /// </summary>
        private bool CanOpenFeedbackLink()
        {
            var links = (l59mxUiJGJxRZ9i00i5.vksOVfiabcX1eDZ8FyQ)((pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW)Context.AppSettings.Settings.csVQj6wCll).LURYpDy7R6;
            return !string.IsNullOrEmpty((string)links.QBi9RqssXY);
        }

        private void ExecuteOpenReviewLink(object parameter)
        {
            var links = (l59mxUiJGJxRZ9i00i5.vksOVfiabcX1eDZ8FyQ)((pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW)Context.AppSettings.Settings.csVQj6wCll).LURYpDy7R6;
            It2Q1s4kqxbjqn9nj6U.wZbb0p45iWk3tWiJwih.GpLTZl4OUh(links.wYY9hg4Lpx);
        }

        /// <summary>
        /// The review command is unavailable while the review link is null or empty.
        /// </summary>
        private bool CanOpenReviewLink()
        {
            var links = (l59mxUiJGJxRZ9i00i5.vksOVfiabcX1eDZ8FyQ)((pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW)Context.AppSettings.Settings.csVQj6wCll).LURYpDy7R6;
            return !string.IsNullOrEmpty((string)links.wYY9hg4Lpx);
        }

        /// <summary>
        /// Called through the dispatcher when the SoftEther updater's busy flag changes.
        /// </summary>
        private void RefreshConnectionStateText()
        {
            RaisePropertyChanged(GetResourceString(10290));
        }

        /// <summary>
        /// Raises the same change as RefreshConnectionStateText but is called after a language
        /// change.
        /// </summary>
        private void RefreshConnectionStateTextOnLanguageChange()
        {
            RaisePropertyChanged(GetResourceString(10290));
        }
        #endregion

        /// <summary>
        /// Looks up a string by numeric id; the property names raised throughout this class come
        /// from here.
        /// </summary>
        internal static string GetResourceString(int id)
        {
            return ResourceLoader.Resources.GetString(id);
        }
    }
}
