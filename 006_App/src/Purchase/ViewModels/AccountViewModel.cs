/*
 * Backs an account screen that loads the user's plan as soon as it is built and lets the user
 * activate it, buy it, go back, or open the terms and privacy pages. Loading and activation each
 * pick a login-manager call by whether the app settings report changes, and both set IsBusy around
 * the await before updating HasErrors. Buy now first opens a checkout address or the pricing
 * page's primary action, then runs activation. When neither purchase path was available, it waits
 * for the next connection-info change to run the primary action. A failed load sets HasErrors,
 * which makes both activation and buy now return without acting.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Calmedor.Localization;
using Calmedor.Common.Logging;
using FreeAccount2;
using ResourceLoader;
using ViewModels;
using Calmedor.GUI.Core;

namespace Purchase.ViewModels
{
	internal class AccountViewModel : BaseWindowViewModel, IFreeAccountState
	{
		#region Private fields

		/// <summary>
		/// Set only by LoadAccountAsync: it holds a plan whose Kind is not Unknown, or null after a
		/// failed load.
		/// </summary>
		Subscription subscription;
		bool isBusy;
		bool hasErrors;
		readonly ILogger _logger;
        readonly ICommand _commandActivateAccount;
        readonly ICommand _commandBuyNow;
        readonly ICommand _commandBack;
        readonly ICommand _commandToS;
        readonly ICommand _commandPrivacyPolicy;
		#endregion

		/// <summary>
		/// Loads the plan at once; activate and buy now act on it, back returns, the two links open
		/// the terms of service and the privacy policy.
		/// </summary>
		public AccountViewModel(App.Shell.INavigationService navigator, object parameter) : base(navigator)
		{
			_logger = LoggerFactory.Get(nameof(AccountViewModel));
			_commandActivateAccount = new App.Commands.RelayCommand(async o => await ActivateAccountAsync());
			_commandBuyNow = new App.Commands.RelayCommand(async o => await BuyNowAsync());
			_commandBack = new App.Commands.RelayCommand(o => navigator.NavigateBack());
			_commandToS = new App.Commands.RelayCommand(o => Context.GetInstallerLauncher().Install(App.Installer.InstallOptions.TermsOfService));
			_commandPrivacyPolicy = new App.Commands.RelayCommand(o => Context.GetInstallerLauncher().Install(App.Installer.InstallOptions.PrivacyPolicy));
			LoadAccountAsync();
		}

		#region Public Properties

		public bool IsBusy
		{
			get { return this.isBusy; }
			private set
			{
				this.SetProperty(ref this.isBusy, value, StringResources.GetString(6710), null);
			}
		}

		public bool HasErrors
		{
			get { return this.hasErrors; }
			private set { this.SetProperty(ref this.hasErrors, value, StringResources.GetString(9618), null); }
		}

        public bool IsFree
        {
            get
            {
                // While no plan is loaded this reports false, so bindings treat the account as not
                // free until loading succeeds.
                var current = subscription;
                if (current == null)
                    return false;
                return current.Kind == AccountStatus.Free;
            }
        }

        public string FreeDataUsage
        {
            get { return string.Concat(StringResources.GetString(9640), ResourceNames.TrafficRuler_GB); }
        }

        public ICommand CommandActivateAccount
        {
            get { return _commandActivateAccount; }
        }
        public ICommand CommandBuyNow
        {
            get { return _commandBuyNow; }
        }
        public ICommand CommandBack
        {
            get { return _commandBack; }
        }
        public ICommand CommandToS
        {
            get { return _commandToS; }
        }
        public ICommand CommandPrivacyPolicy
        {
            get { return _commandPrivacyPolicy; }
        }
		#endregion

        private async Task ActivateAccountAsync()
        {
            // Ignores clicks while a call is running. After any earlier failure nothing clears
            // HasErrors, because the reset below is only reached past this guard.
            if (IsBusy || HasErrors)
                return;

            IsBusy = true;
            HasErrors = false;

            bool activated;
            // When settings have changes, the plan's action is checked for availability; otherwise
            // the stored token is validated against it.
            if (Context.AppSettings.HasChanges())
                activated = await Context.LoginManager.IsAccountAvailableAsync(subscription.Action);
            else
                activated = await Context.LoginManager.ValidateTokenAsync(subscription.Action);

            IsBusy = false;
            // A false result from either call is shown as an error and keeps the user on this
            // page; only success opens the main page.
            HasErrors = !activated;
            if (activated)
            {
                BaseWindowVM.ShowMainPage(true, true);
            }
        }

		private async Task LoadAccountAsync()
		{
			IsBusy = true;
			HasErrors = false;

			Subscription loaded;
			if (Context.AppSettings.HasChanges())
				loaded = await Context.LoginManager.LoadPlanAsync();
			else
				loaded = await Context.LoginManager.LoadAccountAsync();

			IsBusy = false;
			// A plan with Unknown kind counts as a failed load, just like a null result.
			if (loaded != null && loaded.Kind != AccountStatus.Unknown)
			{
				subscription = loaded;
				RaisePropertyChanged(StringResources.GetString(29500));
			}
			else
			{
				subscription = null;
				// The null-conditional lets the warning be written even when no plan came back.
				_logger.Warn(StringResources.GetString(29392) + loaded?.Type);
				HasErrors = true;
			}
		}

        private async Task BuyNowAsync()
        {
            if (IsBusy || HasErrors)
                return;

            // Records whether a purchase path was opened, so the connection-info fallback is
            // subscribed only when neither was.
            bool handled = false;
            if (!string.IsNullOrEmpty(subscription.CheckoutUrl))
            {
                SafeUrlOpener.TryOpenUrl(subscription.CheckoutUrl);
                handled = true;
            }
            else if (BaseWindowVM.Context.AppSettings.HasChanges())
            {
                BaseWindowVM.PricingPages.OnPrimaryAction();
                handled = true;
            }

            // Activation runs after either purchase path, and a failed check returns before the
            // fallback handler is attached.
            await ActivateAccountAsync();

            if (HasErrors)
                return;

            if (!handled)
            {
                BaseWindowVM.Context.AccountDataLoader.ConnectionInfoChanged += OnConnectionInfoChanged;
            }
        }

        private void OnConnectionInfoChanged(object sender, ServerSnapshot e)
        {
            // Detaches before acting, so the primary action runs for the first connection-info
            // change only.
            BaseWindowVM.Context.AccountDataLoader.ConnectionInfoChanged -= OnConnectionInfoChanged;
            BaseWindowVM.PricingPages.OnPrimaryAction();
        }
    }
}
