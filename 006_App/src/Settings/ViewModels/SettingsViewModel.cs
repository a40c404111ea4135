/*
 * Extends the base VPN settings view model with a fixed ten-entry tab list, a Lab tab whose
 * visibility and starting sub-tab follow the current server details, a multihop view model, and
 * commands for fast-proxy feedback, a learn-more link and setting account credentials. The
 * constructor builds the commands, picks the starting Lab sub-tab, creates the multihop view model
 * and the tab list, and then applies Lab visibility. That last step needs the tab list to exist
 * already. When the base class reports new user info, the derived flags are re-raised and Lab
 * visibility is refreshed from the incoming details.
 */
using App.Commands;
using App.ConnectionLog;
using App.Multihop;
using App.Navigation.Context;
using App.Servers;
using App.Settings;
using App.Shell;
using CodeKicker.BBCode.SyntaxTree;
using Credentials.Dialogs;
using DialogWindows;
using Newtonsoft.Json;
using Calmedor.ViewModels.Settings;
using Calmedor.ViewModels.Settings.MultihopVpn;
using LoginViews;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Calmedor.GUI.Core;

namespace SettingsPage.ViewModels
{
    class SettingsViewModel : VpnSettings.SettingsViewModel, ISettingsVM
    {
        /// <summary>
        /// Index of the active Lab sub-tab. It starts at 0 and is set to 1 in the constructor only
        /// when lab features exist but fast proxy cannot be used.
        /// </summary>
        private int selectedLabTab;
        private readonly ICommand commandFastProxyFeedback;
        private readonly ICommand commandFastProxyLearnMore;
        private readonly ICommand commandSetMyCredentials;
        private readonly IMultihopVM multihopVpnVM;
        private readonly List<SettingsTabItem> tabs;

        public SettingsViewModel(INavigationService context, ILogSession vpnCheckVM = null) : base(context, vpnCheckVM)
        {
            commandFastProxyFeedback = new RelayCommand(OpenSupportTab, null);
            commandFastProxyLearnMore = new RelayCommand(o => SafeUrlOpener.TryOpenUrl(Configuration.GlobalConfig.Get<string>("FastProxyLearnMoreUrl")), null);
            commandSetMyCredentials = new RelayCommand(SetMyCredentials, null);

            // Example: ThereAreLabFeatures true and CanUseFastProxy false give selectedLabTab 1;
            // every other combination leaves it at 0. This choice is made once, so later user-info
            // changes do not move the sub-tab.
            if(ThereAreLabFeatures)
            {
                if (CanUseFastProxy == false)
                    selectedLabTab = 1;
            }

            // The multihop view model receives ShowSupportTab as a callback, which lets it switch
            // this page to the Support tab.
            this.multihopVpnVM = new MultihopVpnVM(context.Context, Settings, ShowSupportTab);

            // Assigned before UpdateLabTabVisibility below, which reads Tabs; calling that method
            // before this assignment would dereference a null list.
            tabs = new List<SettingsTabItem>() {
                new SettingsTabItem(SettingsTab.Information),
                new SettingsTabItem(SettingsTab.Settings),
                new SettingsTabItem(SettingsTab.Lab),
                new SettingsTabItem(SettingsTab.AutoConnect), 
                new SettingsTabItem(SettingsTab.SplitTunnel),
                new SettingsTabItem(SettingsTab.Firewall), 
                new SettingsTabItem(SettingsTab.KillSwitch), 
                new SettingsTabItem(SettingsTab.Protocol),
                new SettingsTabItem(SettingsTab.Support), 
                new SettingsTabItem(SettingsTab.Browsers) };

            // Server details are cast to ServerDetails here and in the properties below, so a
            // different runtime type would throw InvalidCastException.
            UpdateLabTabVisibility((ServerDetails)Context.AppSettings.Settings.ServerDetails);
        }

        public ICommand CommandFastProxyFeedback => commandFastProxyFeedback;
        public ICommand CommandFastProxyLearnMore => commandFastProxyLearnMore;


        /// <summary>
        /// Read fresh from settings on each access. Bindings learn of changes only through the
        /// notifications raised in ApiOnUserInfoChanged.
        /// </summary>
        public bool ShowSetAccountCredentialsTab => ((ServerDetails)Context.AppSettings.Settings.ServerDetails).HasSenaryFlag;
        public ICommand CommandSetMyCredentials => commandSetMyCredentials;

        public int SelectedLabTab
        {
            get => selectedLabTab;
            set => base.SetProperty(ref selectedLabTab, value);
        }

        public IMultihopVM Multihop => multihopVpnVM;

        public bool ThereAreLabFeatures
        {
            get
            {
                return (((ServerDetails)Context.AppSettings.Settings.ServerDetails)).ThereAreLabFeatures;
            }
        }

        public bool CanUseMultihop
        {
            get
            {
                return (((ServerDetails)Context.AppSettings.Settings.ServerDetails)).CanUseMultihop;
            }
        }

        public bool CanUseFastProxy
        {
            get
            {
                return (((ServerDetails)Context.AppSettings.Settings.ServerDetails)).CanUseFastProxy;
            }
        }

        protected override List<SettingsTabItem> Tabs => tabs;

        /// <summary>
        /// Opening the Lab tab clears the HasLabExclamation setting.
        /// </summary>
        protected override void OnSelectedTabInternalChanged(SettingsTab e)
        {
            base.OnSelectedTabInternalChanged(e);

            if(e == SettingsTab.Lab)
            {
                this.Context.AppSettings.Settings.HasLabExclamation = false;
            }
        }

        protected override void ApiOnUserInfoChanged(object sender, ServerDetails e)
        {
            // Base handling runs first. Then each derived flag is re-raised, because these
            // properties are computed from settings and have no setters that would raise
            // notifications themselves.
            base.ApiOnUserInfoChanged(sender, e);
            RaisePropertyChanged(nameof(ShowSetAccountCredentialsTab));
            RaisePropertyChanged(nameof(ThereAreLabFeatures));
            RaisePropertyChanged(nameof(CanUseMultihop));
            RaisePropertyChanged(nameof(CanUseFastProxy));
            // Uses the event argument e rather than re-reading the settings.
            UpdateLabTabVisibility(e);
        }

        private void UpdateLabTabVisibility(ServerDetails e)
        {
            // First throws if no Lab entry exists, but the list built in the constructor always
            // contains one.
            Tabs.First(x => x.GetTab() == SettingsTab.Lab).IsVisible = e.ThereAreLabFeatures;
        }

        private void ShowSupportTab()
        {
            ChangeSelectedTab(SettingsTab.Support);
        }

        private void SetMyCredentials(object e)
        {
            SetCredentialsDialog setCredentialsDialog = null;

            // The factory lambda captures setCredentialsDialog, so the created instance can be
            // inspected after the call returns.
            Context.GetWindowDialogs().ShowHostWindowDialog(() =>
            {
                setCredentialsDialog = new SetCredentialsDialog(Context);
                setCredentialsDialog.SetContentFactory(CreateLoginView);
                return setCredentialsDialog;
            }, "SettingsWithTabsVM.SetMySubscriptionText");

            // The variable stays null if the factory never ran. Only a dialog whose
            // Congratulations flag is set leads to showing the main page.
            if (setCredentialsDialog == null)
                return;
            if (!setCredentialsDialog.Congratulations)
                return;
            this.BaseWindowVM.ShowMainPage(true, true);
        }

        /// <summary>
        /// A method rather than a lambda: the compiler keeps a lambda's delegate beside the
        /// constructor's, which would make building the page load the view types.
        /// </summary>
        private static System.Windows.Controls.ContentControl CreateLoginView() => new LoginView();

        /// <summary>
        /// Command handler for fast-proxy feedback. Its argument is ignored, and the page switches
        /// to Support in the same way as ShowSupportTab.
        /// </summary>
        private void OpenSupportTab(object e)
        {
            this.ChangeSelectedTab(SettingsTab.Support);
        }
    }
}
