/*
 * View model for an upgrade prompt with three commands: go back, open a checkout link, or re-check
 * the account's plan. The busy flag is raised while the plan check runs, and back presses are
 * ignored during that time. If the account proves available, the main page is shown.
 */
using System.Windows.Input;
using App.Commands;
using App.Shell;
using Calmedor.GUI.Core;
using App.Upgrade;
using Calmedor.Common.Logging;
using ResourceLoader;
using ViewModels;

namespace App.Upgrade2
{
	internal class UpgradeViewModel : BaseWindowViewModel, IUpgradePromptViewModel
	{
		private bool _isBusy;
		public bool IsBusy {
			get => _isBusy;
			private set { SetProperty(ref _isBusy, value); }
		}

		public ICommand CommandBack { get; }
		public ICommand CommandCta { get; }
		public ICommand CommandUpgradeNow { get; }

		private readonly ILogger Log
		= LoggerFactory.Get (nameof (UpgradeViewModel));

		public UpgradeViewModel (INavigationService navigator) : base (navigator)
		{
			CommandBack = new RelayCommand (obj => {
				if (!IsBusy)
					navigator.NavigateBack ();
			});
			CommandCta = new RelayCommand (obj => {
				// Navigation back follows whatever the open call returns.
				SafeUrlOpener.TryOpenUrl (Context.AppSettings.Settings.ServerDetails.UpgradeAction.UpgradeFromTrial.CheckoutUrl);
				navigator.NavigateBack ();
			});
			CommandUpgradeNow = new RelayCommand (async obj => {
				IsBusy = true;
				var subscription = await Context.LoginManager.LoadPlanAsync ();
				bool available = false;
				// A missing or Unknown plan only logs a warning and leaves available false, so the
				// page stays put.
				if (subscription == null || subscription.Kind == AccountStatus.Unknown)
				{
					Log.Warn (StringResources.GetString (33920) + subscription?.Type);
				}
				else
				{
					available = await Context.LoginManager.IsAccountAvailableAsync (subscription.Action);
				}
				// Busy is cleared before any page change.
				IsBusy = false;
				if (available)
				{
					BaseWindowVM.ShowMainPage (true, true);
				}
			});
		}
	}
}
