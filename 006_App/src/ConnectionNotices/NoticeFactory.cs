/*
 * Builds the dialog view models the app shows about connectivity, API failures, logout, shutdown
 * and reconnects, each tied to the navigation service's Context. Plain Notice objects carry
 * localized Text and a warning flag. CtaPrompt objects add a button label and a command that calls
 * back into the navigation service. Reconnect notices are returned as deferred factories paired
 * with an identifying string, so the caller builds the TimedNotice later.
 */
using System;
using App.Commands;
using App.Dialogs;
using App.Shell;
using ConnectionPrompts;
using Calmedor.Localization;
using Notices;
using TimedNotices;

namespace ConnectionNotices
{
	internal class NoticeFactory
	{
		private readonly INavigationService mNavigationService;

		public NoticeFactory(INavigationService navigationService)
		{
			mNavigationService = navigationService;
		}

		public IDialogViewModel CreateNoInternetNotice()
		{
			return new Notice(mNavigationService.Context)
			{
				Text = ResourceNames.NoInternetConnectionWarning.ToString(),
				IsWarning = true
			};
		}

		public IDialogViewModel CreateReachingApiNotice()
		{
			Notice notice = new Notice(mNavigationService.Context);
			notice.Text = ResourceNames.ReachingApi_TryingToReach.ToString();
			notice.IsWarning = true;
			return notice;
		}

		public IDialogViewModel CreateLogoutWarning()
		{
			// Unlike the connectivity notices, the logout and shutdown warnings leave IsWarning at
			// its default of false.
			Notice notice = new Notice(mNavigationService.Context);
			notice.Text = ResourceNames.DisconnectingBeforeLogoutWarning.ToString();
			return notice;
		}

		public IDialogViewModel CreateShutdownWarning()
		{
			Notice notice = new Notice(mNavigationService.Context);
			notice.Text = ResourceNames.DisconnectingBeforeShutdownWarning.ToString();
			return notice;
		}

		public Func<IDialogViewModel> GetNewVpnTypeReconnectFactory(out string type)
		{
			// The out string is the same resource text that the deferred notice later uses as its
			// Title, so the caller can key the factory by it before any notice exists.
			type = ResourceNames.ReconnectForNewOrEditedConnectionWarning.ToString();
			return ReconnectForNewOrEditedConnection;
		}

		public Func<IDialogViewModel> ReconnectForSettingsOnlyNewConnection(out string type)
		{
			type = ResourceNames.ReconnectForSettingsOnlyNewConnection.ToString();
			// Conversion to Func<IDialogViewModel> picks the parameterless private overload below,
			// not this method.
			return ReconnectForSettingsOnlyNewConnection;
		}

		public IDialogViewModel CreateRetryableApiError()
		{
			CtaPrompt ctaPrompt = new CtaPrompt(mNavigationService.Context);
			ctaPrompt.IsWarning = true;
			ctaPrompt.Text = ResourceNames.Message_CreateUserUnableToProcessError.ToString();
			ctaPrompt.CtaText = ResourceNames.ApiIsNotReachable_Retry.ToString();
			// The delegate reads Context when the button is pressed, not when the prompt is built.
			ctaPrompt.CtaCommand = new RelayCommand(delegate
			{
				mNavigationService.Context.AccountDataLoader.RetryReachApi();
			});
			return ctaPrompt;
		}

		public IDialogViewModel CreateLogoutRequiredPrompt()
		{
			CtaPrompt ctaPrompt = new CtaPrompt(mNavigationService.Context);
			ctaPrompt.IsWarning = true;
			ctaPrompt.Text = ResourceNames.ApiErrorLogoutRequired.ToString();
			ctaPrompt.CtaText = ResourceNames.ApiErrorLogoutRequired_Relogin.ToString();
			ctaPrompt.CtaCommand = new RelayCommand(delegate
			{
				mNavigationService.Logout();
			});
			return ctaPrompt;
		}

		private IDialogViewModel ReconnectForSettingsOnlyNewConnection()
		{
			return new TimedNotice(ResourceNames.ReconnectForSettingsOnlyNewConnection.ToString(), mNavigationService.Context)
			{
				Text = ResourceNames.ReconnectForSettingsOnlyNewConnection.ToString()
			};
		}

		private IDialogViewModel ReconnectForNewOrEditedConnection()
		{
			// Here the title and the shown text come from different resources, while the
			// settings-only variant above uses one resource for both.
			return new TimedNotice(ResourceNames.ReconnectForNewOrEditedConnectionWarning.ToString(), mNavigationService.Context)
			{
				Text = ResourceNames.ReconnectForNewVpnTypeWarning.ToString()
			};
		}
	}
}
