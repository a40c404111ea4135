using App.Advertising;
using App.Shell;
using System.Windows.Input;
using ViewModels;

namespace PremiumTrial
{
	internal class TrialPromptViewModel : BaseWindowViewModel, IAdvertisementViewModel
	{
		private bool isBusy;

		private readonly string advertiseMessage;

		private readonly ICommand commandStartNow;

		private readonly ICommand commandBack;

		/// <summary>
		/// The parameter is the trial offer (a Subscription) whose action "start now" validates, else
		/// the one the login manager loads; back returns unless a validation is running.
		/// </summary>
		public TrialPromptViewModel(INavigationService navigator, object parameter) : base(navigator)
		{
			var offer = parameter as Subscription;
			commandStartNow = new App.Commands.RelayCommand(o => StartTrialAsync(offer));
			commandBack = new App.Commands.RelayCommand(o => NavigateBackWhenIdle(navigator));
		}

		public bool IsBusy
		{
			get
			{
				return isBusy;
			}
			private set
			{
				base.SetProperty<bool>(ref isBusy, value, "IsBusy", null);
			}
		}

		public string AdvertiseMessage
		{
			get
			{
				return advertiseMessage;
			}
		}

		public ICommand CommandStartNow
		{
			get
			{
				return commandStartNow;
			}
		}

		public ICommand CommandBack
		{
			get
			{
				return commandBack;
			}
		}

		/// <summary>
		/// Navigation back is ignored while a trial check is in flight, so the user cannot leave
		/// the screen mid-validation.
		/// </summary>
		private void NavigateBackWhenIdle(INavigationService navigator)
		{
			if (!IsBusy)
			{
				navigator.NavigateBack();
			}
		}

		private async void StartTrialAsync(Subscription actionRequest)
		{
			// IsBusy is raised before the await so bindings and the back command see the busy
			// state during validation.
			IsBusy = true;
			// Opened from its message link, the page is handed no offer: the account's trial offer is loaded.
			var offer = actionRequest ?? await Context.LoginManager.LoadPlanAsync();
			bool validated = offer != null && await Context.LoginManager.ValidateTokenAsync(offer.Action);
			IsBusy = false;
			// On a failed validation the screen stays open and idle.
			if (validated)
			{
				BaseWindowVM.ShowMainPage(true, true);
			}
		}
	}
}
