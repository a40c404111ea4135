/*
 * Backs the upgrade page with an inner context object that holds the view model and navigator and
 * supplies the handlers for going back, opening the upgrade link and running the upgrade check.
 * IsBusy is set while the check runs, and the back handler ignores requests during that time. A
 * successful token check sends the window to the main page, while a failed user-info lookup is
 * only logged.
 */
using System.Windows.Input;
using Calmedor.Common.Logging;

// ReSharper disable once CheckNamespace
namespace UpgradeViewModels
{
    internal class UpgradePageViewModel : PageVM, IUpgradePageViewModel
    {
        private bool isBusy;
        private readonly object logger = LoggerFactory.Get(nameof(UpgradePageViewModel));


        public bool IsBusy
        {
            get { return isBusy; }
            // Only code inside this class, including the nested context, can change the busy
            // state.
            private set { SetProperty(ref isBusy, value, "IsBusy"); }
        }


        private readonly ICommand commandBack;

        public ICommand CommandBack => commandBack;

        private readonly ICommand commandCta;

        public ICommand CommandCta => commandCta;

        private readonly ICommand commandUpgradeNow;

        public ICommand CommandUpgradeNow => commandUpgradeNow;


        private sealed class UpgradeCommandContext
        {
            public UpgradePageViewModel viewModel;
            public IMainNavigator navigationService;


            /// <summary>
            /// Because this is async void, callers cannot await it, so its progress shows only
            /// through IsBusy and the page change.
            /// </summary>
            internal async void StartUpgradeFlow(object parameter)
            {
                {
                    viewModel.IsBusy = true;
                    ActionResult i = await viewModel.Context.LoginManager.GetUserInfoAsync();
                    bool p = false;
                    // The token check runs only when the result is non-null and not Failed, and it
                    // uses the result's Action as the token string; otherwise p stays false and
                    // the page does not change.
                    if (i != null && i.Status != ActionStatus.Failed)
                    {
                        p = await viewModel.Context.LoginManager.EnsureValidTokenAsync((string)i.Action);
                    }
                    else
                    {
                        object e = viewModel.logger;
                        string message;
                        if (i != null)
                        {
                            message = i.Message;
                        }
                        else
                        {
                            message = null;
                        }
                        ((ILogger)e).Warn(nameof(UpgradePageViewModel) + "." + nameof(UpgradeCommandContext) + ": " + message);
                    }
                    viewModel.IsBusy = false;
                    if (p)
                    {
                        viewModel.BaseWindowVM.ShowMainPage(true, true);
                    }
                }
            }


            internal void NavigateToSettings(object parameter)
            {
                {
                    // Opens the configured upgrade URL externally and then leaves this page.
                    LinkLauncher.Open(viewModel.Context.AppSettings.Settings.PageSettings.UpgradePage.Link.Url);
                    navigationService.NavigateBack();
                }
            }


            internal void GoBack(object parameter)
            {
                if (!viewModel.IsBusy)
                {
                    navigationService.NavigateBack();
                }
            }
        }
    }
}
