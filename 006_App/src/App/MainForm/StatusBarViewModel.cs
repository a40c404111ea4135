/*
 * Exposes the status bar's display flags, each worked out from the current ServerDetails settings
 * and the selected server, and raises change notifications for them when the configuration or the
 * selected server changes. It also steps into connecting: upgrade entries and some plan states run
 * a pricing-page action instead of connecting. A traffic handler, subscribed in the constructor
 * and removed in Dispose, updates the meter and can show a pricing notice once per connection
 * attempt. A nested router holds the navigation service and this instance, and its methods back
 * the three click commands.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using App.ConnectionEvents;
using App.Main;
using App.Servers;
using App.Shell;
using Calmedor.ComLib;
using Calmedor.Core.Backend.Api;
using Calmedor.ViewModels;
using CalmeDor.MainWindow;
using ResourceLoader;

namespace App.MainForm
{
    internal class StatusBarViewModel : MainViewModel, IMainWindowVM, INotifyPropertyChanged
    {
        /// <summary>
        /// Set once the low-usage pricing notice has run, so vm_TrafficUpdated shows it at most
        /// once; a new Connecting state sets it back to false.
        /// </summary>
        private bool _wasNotificationShown = false;
        /// <summary>
        /// Set just before the expiration-date lookup and cleared after it, so a traffic update
        /// that arrives meanwhile returns early.
        /// </summary>
        private bool _isUiUpdating;
        private readonly ICommand _commandUnlimitedFreeClick;
        private readonly ICommand _commandPlanExpiredClick;
        private readonly ICommand _commandTrialEndsSoonClick;

        /// <summary>
        /// The main page: an expired plan leads to the trial-expired or plan page, the unlimited-free
        /// and trial-ends-soon notices to the checkout page; traffic updates drive the meter.
        /// </summary>
        public StatusBarViewModel(INavigationService pages) : base(pages)
        {
            var router = new PageRouter { pages = pages, owner = this };
            _commandUnlimitedFreeClick = new App.Commands.RelayCommand(router.CloseCurrentPage);
            _commandPlanExpiredClick = new App.Commands.RelayCommand(router.ShowTrialExpiredPage);
            _commandTrialEndsSoonClick = new App.Commands.RelayCommand(router.CloseWindowOnState);
            // Dispose(true) removes this handler; until then the connect manager's event keeps a
            // reference to this instance.
            Context.ConnectManager.TrafficUpdated += vm_TrafficUpdated;
        }

        public bool ShowTrafficMeter
        {
            get
            {
                 // The meter shows only when the tertiary flag is set and the quaternary flag is
                 // not; tertiary true with quaternary true gives false.
                 var settings = Context.AppSettings.Settings.ServerDetails;
                 if (!settings.HasTertiaryFlag) return false;
                 return !settings.HasQuaternaryFlag;
            }
        }

        public bool ThereAreLabFeatures
        {
            get
            {
                return this.Context.AppSettings.Settings.ServerDetails.ThereAreLabFeatures;
            }
        }

        public bool HasSettingsExclamation
        {
            get
            {
                return this.Context.AppSettings.Settings.ServerDetails.HasSenaryFlag;
            }
        }

        public bool HasLabExclamation
        {
            get
            {
                return this.Context.AppSettings.Settings.HasLabExclamation;
            }
        }

        public bool ShowPlanExpiredNotification => IsPlanExpired;

        public bool ShowLogo
        {
            get 
            {
                // The logo shows only when none of the unlimited-free, plan-expired or
                // trial-ends-soon notices applies.
                if (IsUnlimitedFreeServerSelected) return false;
                if (IsPlanExpired) return false;

                return !TrialEndsSoon;
            }
        }

        public bool IsUnlimitedFreeServerSelected
        {
            get
            {
                // An expired plan takes precedence, so this flag and ShowPlanExpiredNotification
                // are never both true.
                if (IsPlanExpired) return false;

                // A null server counts as not unlimited-free, because null compared with true
                // gives false.
                if (ResolveSelectedServer()?.IsUnlimitedFree == true) return true;
                return false;
            }
        }

        public bool TrialEndsSoon => BaseWindowVM.Context.AppSettings.Settings.ServerDetails.TrialEndsSoon;

        public ICommand CommandUnlimitedFreeClick => _commandUnlimitedFreeClick;
        public ICommand CommandPlanExpiredClick => _commandPlanExpiredClick;
        public ICommand CommandTrialEndsSoonClick => _commandTrialEndsSoonClick;

        protected override void OnUserConfigurationChanged(object sender, ServerDetails settings)
        {
            // Base handling runs first, and then the settings-based flags are raised again so
            // bindings read them anew.
            base.OnUserConfigurationChanged(sender, settings);

            this.RaisePropertyChanged(nameof(ThereAreLabFeatures));
            this.RaisePropertyChanged(nameof(ShowTrafficMeter));
            this.RaisePropertyChanged(nameof(HasSettingsExclamation));
            this.RaisePropertyChanged(nameof(HasLabExclamation));
            this.RaisePropertyChanged(nameof(ShowPlanExpiredNotification));
            this.RaisePropertyChanged(nameof(ShowLogo));
            this.RaisePropertyChanged(nameof(IsUnlimitedFreeServerSelected));
        }
        protected override void OnSelectedServerChanged()
        {
            base.OnSelectedServerChanged();
            // Only these two flags depend on the selected server.
            this.RaisePropertyChanged(nameof(IsUnlimitedFreeServerSelected));
            this.RaisePropertyChanged(nameof(ShowLogo));
        }
       

        protected override void OnConnectManagerOnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            base.OnConnectManagerOnConnectionStateChanged(sender, e);

            // A new connection attempt re-arms the one-time low-usage notice.
            if (e.GetState() == ConnectionState.Connecting)
            {
                _wasNotificationShown = false;
            }   
        }

        public async override Task TryConnectToServerAsync(NetworkInfo server, bool changeCurrent)
        {
            // Selecting an upgrade entry runs a pricing action and skips the base connect
            // entirely.
            if (server.IsUpgrade)
            {
                BaseWindowVM.PricingPages.OnTertiaryAction();
                return;
            }

            await base.TryConnectToServerAsync(server, changeCurrent);
        }

        protected override bool ValidateBeforeConnect(bool showAllertIfCantConnect, bool isAutoConnect)
        {
            // A base validation failure returns false with no pricing action; the extra checks run
            // only after it passes.
            if (base.ValidateBeforeConnect(showAllertIfCantConnect, isAutoConnect))
            {
                var settings = Context.AppSettings.Settings.ServerDetails;

                // This check applies to auto-connects too. The unlimited-free check below is
                // skipped for auto-connects because of the early return.
                if (!showAllertIfCantConnect && settings.HasQuaternaryFlag)
                {
                    BaseWindowVM.PricingPages.OnQuaternaryAction();
                    return false;
                }

                if (isAutoConnect) return true;

                // On a manual connect, an unlimited-free server runs another pricing action and
                // blocks the connection.
                if (ResolveSelectedServer().IsUnlimitedFree)
                {
                    BaseWindowVM.PricingPages.OnSenaryAction();
                    return false;
                }

                return true;
            }

            return false;
        }

        private void vm_TrafficUpdated(object sender, TrafficInfo e)
        {
            // Without the tertiary flag nothing happens, not even the meter update; unlimited-free
            // servers also skip it.
            if (!Context.AppSettings.Settings.ServerDetails.HasTertiaryFlag) return;

            if (ResolveSelectedServer().IsUnlimitedFree) return;

            // Incoming plus outgoing bytes are divided by 1024 twice and truncated to int
            // megabytes; 3,145,728 + 1,048,576 bytes gives 4.
            int usagePercentage = UpdateTrafficIndicator((int)((e.CurrentTrafficIn + e.CurrentTrafficOut) / 1024 / 1024),
                Context.AppSettings.Settings.BandwidthStats.BandwidthAvailable,
                e);

            if (_wasNotificationShown)
                return;

            // Only usage below 10 goes on: 9 continues, while 10 returns.
            if (usagePercentage >= 10)
                return;

            if (_isUiUpdating)
                return;

            _isUiUpdating = true;

            // GetResult is called directly, so the handler waits here for the session's expiration
            // date.
            var expirationDate = Context.GetClientSession().GetExpirationDate(null).GetResult();
            // Only a missing date shows the notice and marks it shown; when a date is present, the
            // notice stays armed for later updates.
            if (!expirationDate.HasValue)
            {
                _wasNotificationShown = true;
                BaseWindowVM.PricingPages.OnSecondaryAction();
            }

            _isUiUpdating = false;
        }

        protected override void Dispose(bool isManaged)
        {
            base.Dispose(isManaged);

            // Managed disposal removes the subscription added in the constructor.
            if (isManaged)
            {
                this.Context.ConnectManager.TrafficUpdated -= vm_TrafficUpdated;
            }
        }

        /// <summary>
        /// The constructor fills both fields through an object initializer, and the three commands
        /// call these methods.
        /// </summary>
        private sealed class PageRouter
        {
            public INavigationService pages;
            public StatusBarViewModel owner;

            internal void CloseCurrentPage(object parameter)
            {
                // Runs the same primary pricing action as CloseWindowOnState.
                pages.PricingPages.OnPrimaryAction();
            }

            internal void ShowTrialExpiredPage(object parameter)
            {
                // GetResult waits on the notifications call, which is made twice below.
                string storedHash = owner.Context.AppSettings.Settings.Credentials.Hash;
                var notifications = owner.Context.GetClientSession().GetNotificationsAsync();

                // If the session's notification hash differs from the stored credentials hash, the
                // code logs a resource message and resets the account connection state instead of
                // navigating. A null result skips this check.
                if (notifications.GetResult() != null && notifications.GetResult().Hash != storedHash)
                {
                    owner.logger.Info(StringResources.GetString(29516));
                    owner.Context.AccountDataLoader.SetConnectionState(false, false, 0);
                    return;
                }

                // When an upgrade-from-trial action exists, the premium-trial-expired page opens;
                // otherwise plan selection opens.
                pages.ShowPage(owner.Context.AppSettings.Settings.ServerDetails.UpgradeAction.UpgradeFromTrial != null ? CalmeDorPages.PremiumTrialExpired : CalmeDorPages.PlanSelection, null);
            }

            internal void CloseWindowOnState(object parameter)
            {
                // Same primary pricing action as CloseCurrentPage.
                pages.PricingPages.OnPrimaryAction();
            }
        }
    }
}
