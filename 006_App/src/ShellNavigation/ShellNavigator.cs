/*
 * Routes shell page requests to view models built by private factory methods. Before most pages
 * are shown, the server's credential hash is compared with the stored one. If they differ, account
 * data is reloaded and the requested page is not shown.
 */
using Calmedor.Client.BaseViewModels;
using StatusPanels;

namespace ShellNavigation
{
    internal class ShellNavigator : NavigatorBase, INavigator
    {
        public ShellNavigator(IMainNavigator mainNavigator) : base(mainNavigator)
        {
        }

        public void ShowHomePage()
        {
            if (ReloadIfCredentialsChanged())
                return;
            // A configured upgrade URL takes precedence over the home view.
            if (GetConfiguration().AppSettings.Settings.Subscription.UpgradeAction.Url == null)
                ShowContent(CreateHomeViewModel);
            else
                BaseWindowVM.ShowPage(PageId.Upgrade, null);
        }

        public void EnsureAccountPage()
        {
            if (ReloadIfCredentialsChanged())
                return;
            ShowContent(CreateLoginViewModel);
        }

        public void ShowSettingsPage()
        {
            if (ReloadIfCredentialsChanged())
                return;
            ShowContent(CreateSettingsViewModel);
        }

        public void ShowAccountPage()
        {
            // Unlike the other pages, this one skips the credential check.
            ShowContent(CreateAccountViewModel);
        }

        public void ShowDefaultPage()
        {
            if (ReloadIfCredentialsChanged())
                return;
            ShowContent(CreateDefaultViewModel);
        }

        /// <summary>
        /// Returns true when the caller must stop, because the fetched hash differs from the stored
        /// one and a reload has started. A null result counts as unchanged, so the page still
        /// opens.
        /// </summary>
        private bool ReloadIfCredentialsChanged()
        {
            string storedHash = GetConfiguration().AppSettings.Settings.StoredCredentials.Hash;
            var response = GetConfiguration().GetApiClient().GetCredentials();
            if (response.GetResult() == null)
                return false;
            if (response.GetResult().Hash == storedHash)
                return false;
            GetLogger().Info("");
            GetConfiguration().AccountDataLoader.Load(false, false, 0);
            return true;
        }

        private PageViewModel CreateHomeViewModel()
        {
            // Each factory gives its view model a delegate that builds the view, not a view
            // instance.
            return new HomeViewModel(BaseWindowVM, () => new StatusPanel());
        }

        private PageViewModel CreateLoginViewModel()
        {
            return new LoginViewModel(BaseWindowVM, () => new LoginView());
        }

        private PageViewModel CreateSettingsViewModel()
        {
            return new SettingsViewModel(BaseWindowVM, () => new SettingsView());
        }

        private PageViewModel CreateAccountViewModel()
        {
            // This view model receives the window's Context rather than the window view model
            // itself.
            return new AccountViewModel(BaseWindowVM.Context, () => new AccountView());
        }

        private PageViewModel CreateDefaultViewModel()
        {
            return new DefaultViewModel(BaseWindowVM, () => new DefaultView());
        }
    }
}
