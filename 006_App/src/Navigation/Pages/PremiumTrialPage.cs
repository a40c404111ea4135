/*
 * Handles the page's secondary through senary view actions, each of which opens a host dialog or a
 * page. All of them except the quinary action first compare the hash from the client session's
 * notifications result with the stored credentials hash. On a mismatch they log a message, update
 * the connection state and do nothing else.
 */
using App.Checkout;
using App.ConnectionStatus;
using App.Connection;
using App.Dashboard;
using App.Expiry;
using App.Orders;
using App.Pricing;
using App.Profiles;
using App.Search;
using App.Shell;
using Calmedor.ViewModels;
using PricingPrompt;
using QuotaLimit;
using Shell2;
using UpgradePrompt;

namespace Navigation.Pages;

internal class PremiumTrialPage : WindowViewModelBase, IViewActions
{
	public PremiumTrialPage(INavigationService e)
		: base(e)
	{
	}

	public void OnSecondaryAction()
	{
		if (HandleCredentialsChanged())
		{
			return;
		}
		// With no trial upgrade action configured, a renew dialog is shown; otherwise the
		// trial-expired page opens.
		if (GetAppContext().AppSettings.Settings.ServerDetails.UpgradeAction.UpgradeFromTrial == null)
		{
			ShowHostDialog(() => new RenewPlanDialog(BaseWindowVM, () => new ProfileView()));
		}
		else
		{
			BaseWindowVM.ShowPage(CalmeDorPages.PremiumTrialExpired, null);
		}
	}

	public void OnTertiaryAction()
	{
		if (!HandleCredentialsChanged())
		{
			ShowHostDialog(() => new UpgradeNowViewModel(BaseWindowVM, () => new OrderView()));
		}
	}

	public void OnQuaternaryAction()
	{
		if (!HandleCredentialsChanged())
		{
			ShowHostDialog(() => new QuotaExceededViewModel(BaseWindowVM, () => new DashboardView()));
		}
	}

	public void OnQuinaryAction()
	{
		// This action runs without the credential check and passes the window's Context instead of
		// the window view model.
		ShowHostDialog(() => new QuotaLimitViewModel(BaseWindowVM.Context, () => new CheckoutView()));
	}

	public void OnSenaryAction()
	{
		if (!HandleCredentialsChanged())
		{
			ShowHostDialog(() => new VpnUpgradeDialog(BaseWindowVM, () => new SearchView()));
		}
	}

	private bool HandleCredentialsChanged()
	{
		string storedHash = (string) GetAppContext().AppSettings.Settings.Credentials.Hash;
		var session = GetAppContext().GetClientSession().GetNotificationsAsync();
		// A null result counts as no mismatch, and equal hashes also return false, so the caller
		// goes on to show its dialog.
		if (session.GetResult() != null && (string) session.GetResult().Hash != storedHash)
		{
			GetLogger().Info((string) ResourceLoader.StringResources.GetString(4674));
			((IConnectionStatusViewModel) GetAppContext().AccountDataLoader).SetConnectionState(false, false, 0);
			return true;
		}
		return false;
	}
}
