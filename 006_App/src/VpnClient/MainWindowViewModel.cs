/*
 * Drives the main window and the tray. It holds the page view model on show, a stack of pages to
 * go back to, the connection state, the tray icon URI and tooltip, and the commands the tray menu
 * binds to. The constructor subscribes to connection, settings, network and message events, and
 * the handlers refresh bindings by raising change notifications and asking the commands to
 * re-check whether they can run. Every page change goes through SetCurrentPage, which pushes the
 * page being left and swaps CurrentViewModel. Logout and Exit while connected first start a
 * disconnect and record a pending action, which OnConnectionStateChanged finishes once the state
 * reaches Disconnected. The firewall limit commands write split-tunneling settings, save them and
 * push them to the service, and the timed variant arms a one-shot timer that turns the limit back
 * on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Activation.Dialogs;
using App.Branding;
using App.Commands;
using App.ConnectionEvents;
using App.Credentials;
using App.Localization;
using App.Localization.Components;
using App.Logging.Entries;
using App.MainForm;
using App.Pricing;
using App.Servers;
using App.Shell;
using MessageCenter.ViewModels;
using App.UiDispatch;
using App.Upgrade2;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.Core;
using Calmedor.Localization;
using Calmedor.Core.Backend.Api;
using Calmedor.ViewModels;
using Calmedor.ViewModels.Settings;
using Messages.Images;
using Messages.Standard;
using MultihopLocations;
using NetworkTree;
using PremiumTrial;
using Purchase.ViewModels;
using ResourceLoader;
using SettingsPage.ViewModels;
using VpnProtocolSettings;
using Navigation.Base;
using Calmedor.Services;
using Calmedor.GUI.Core;
using Calmedor.ViewModels.Main;
using App.Login.ViewModels;
using Navigation.Pages;
using App.Navigation.Context;
using LocationsMode = Calmedor.ViewModels.Locations.Mode;

namespace VpnClient
{
    /// <summary>
    /// Context, RaisePropertyChanged, SetProperty and OnLanguageChanged are not declared here and
    /// come from the base. Navigation callers reach this class through INavigationService.
    /// </summary>
    internal class MainWindowViewModel : LocalizedComponent, INavigationService
    {
        /// <summary>
        /// Logout writes this value into the saved VpnType; it is cast from -1 rather than taken
        /// from a named member.
        /// </summary>
        private const VpnProtocol DefaultVpnProtocol = (VpnProtocol)(-1);

        private readonly ILogger _logger;
        private ConnectionState _connectionState;
        private ObservableViewModel _currentViewModel;
        private Uri _icon;
        /// <summary>
        /// Set by DisconnectWithPendingAction and read when a Disconnected state arrives. Logout is
        /// reset to None before it runs, while Exit is left as it is.
        /// </summary>
        private PendingAction _pendingAction;
        private StatusBarViewModel _mainFormVM;
        /// <summary>
        /// None means there is no page to return to. NavigateBack and ShowMainPage set it to None
        /// before they switch, so SetCurrentPage pushes nothing and ShowPage's same-page check
        /// cannot stop the switch.
        /// </summary>
        private CalmeDorPages _currentPage;
        /// <summary>
        /// Holds the pages to return to, with the most recent on top. ShowMainPage empties it, so
        /// the main page is always the root of a back chain.
        /// </summary>
        private readonly Stack<CalmeDorPages> _navigationStack;
        /// <summary>
        /// Non-null only while a timed disable is waiting to expire. EnableLimitToVpn and the timer
        /// callback each dispose the timer and set this back to null.
        /// </summary>
        private Timer _disableLimitToVpnForMinutesTimer;

        /// <summary>
        /// Builds the tray commands and the pricing pages and follows the services the tray menu,
        /// the tooltip, the icon and the navigation depend on; no page is shown until
        /// MainWindow2.ApplyStartupVisibility asks for one.
        /// </summary>
        public MainWindowViewModel(IClientServices context) : base(context)
        {
            _logger = LoggerFactory.Get(nameof(MainWindowViewModel));
            _navigationStack = new Stack<CalmeDorPages>();
            _currentPage = CalmeDorPages.None;
            // The pricing pages get this instance so that they can navigate through it.
            PricingPages = new PremiumTrialPage(this);

            // The second argument, where given, is the can-run check. It is run again each time
            // InvalidateOnDispatcher is called on that command.
            CommandConnect = new RelayCommand(ConnectToNode);
            CommandDisconnect = new RelayCommand(Connect);
            CommandExit = new RelayCommand(Exit);
            CommandDisableLimitToVpn = new RelayCommand(DisableLimitToVpn, CanDisableLimitToVpn);
            CommandEnableLimitToVpn = new RelayCommand(EnableLimitToVpn, CanEnableLimitToVpn);
            CommandDisableLimitToVpnForMinutes = new RelayCommand(DisableLimitToVpnForMinutes, CanDisableLimitToVpnForMinutes);

            // Each handler below only refreshes bindings or state held here; none of them
            // navigates except the message handler.
            context.ConnectManager.ConnectionStateChanged += OnConnectionStateChanged;
            context.AppSettings.Settings.AddUserInfoChanged(OnServerDetailsChanged);
            context.AppSettings.Settings.AddSettingsChanged(OnAppSettingsChanged);
            context.AppSettings.Settings.Changed += OnSettingsChanged;
            context.AccountDataLoader.NoDataReasonRaised += OnNoData;
            context.GetNetworkTracker().AddNetworksChanged(OnNetworksChanged);
            context.MessageCenter.AddMessageRemovedHandler(OnMessageReceived);
        }

        public string Title => Configuration.GlobalConfig.Get(StringResources.GetString(1454));

        public IViewActions PricingPages { get; }

        /// <summary>
        /// The tree is rebuilt on every read. It contains the plain servers, then a Favorites
        /// group, then the Streaming and Multihop entry nodes. The Favorites group goes right after
        /// the first node whose Id is -1. If there is no such node, FindIndex returns -1, so idx is
        /// 0 and Favorites becomes the first item.
        /// </summary>
        public IEnumerable<NetworkNode> Servers
        {
            get
            {
                var res = new List<NetworkNode>();

                // Streaming, upgrade and multihop networks are left out of the main list.
                // Streaming and multihop are reached through their entry nodes instead.
                res.AddRange(CreateServerNodes(Context.GetNetworkTracker().GetNetworks().Where(x => !x.IsStreaming && !x.IsUpgrade && !x.IsMultihop), null));

                // Favorites are gathered from the whole tree, streaming and multihop networks
                // included; only upgrade networks are filtered out.
                var favorites = new List<NetworkNode>(CreateFavoriteNodes(Context.GetNetworkTracker().GetNetworks().Where(x => !x.IsUpgrade)));

                if (favorites.Count > 0)
                {
                    var idx = res.FindIndex(x => x.NetworkInfo.Id == -1) + 1;

                    var favoritesNode = new NetworkNode(new NetworkInfo { DisplayName = ResourceNames.Servers_Favorites.ToString(), Flag = StringResources.GetString(4808) }, null);
                    favoritesNode.Children.AddRange(favorites);
                    res.Insert(idx, favoritesNode);
                }

                var hasStreaming = Context.GetNetworkTracker().GetNetworks().Any(x => x.IsStreaming && !x.IsUpgrade);
                // The entry nodes go right after the last node with a negative Id, and the
                // post-increment keeps Multihop after Streaming. Example: for [A(-1), B(-2), C(7)]
                // with both entries, lastIndex is 1, so Streaming goes to index 2 and Multihop to
                // index 3, giving [A, B, Streaming, Multihop, C]. If no Id is negative, lastIndex
                // is -1 and the two entries take indexes 0 and 1.
                var lastIndex = res.FindLastIndex(x => x.NetworkInfo.Id < 0);

                if (hasStreaming)
                {
                    res.Insert(lastIndex++ + 1, new StreamingServersNode());
                }

                if (Context.AppSettings.Settings.ServerDetails.CanUseMultihop)
                {
                    res.Insert(lastIndex++ + 1, new MultihopServersNode());
                }

                return res;
            }
        }

        /// <summary>
        /// Builds the nodes lazily and recursively, passing the parent node down. A network that
        /// has children becomes a group. Its first child is a copy of the group's own info, and the
        /// group's real children follow.
        /// </summary>
        private static IEnumerable<NetworkNode> CreateServerNodes(IEnumerable<NetworkInfo> networkInfos, NetworkNode parent)
        {
            foreach (var networkInfo in networkInfos)
            {
                var node = new NetworkNode(networkInfo, parent);
                yield return node;

                if (networkInfo.HasChildren)
                {
                    // The copy carries only these four fields and the tags, and no children. This
                    // gives the group a selectable leaf of its own inside its submenu.
                    var copy = new NetworkInfo
                    {
                        DisplayName = networkInfo.DisplayName,
                        Flag = networkInfo.Flag,
                        ServerAddress = networkInfo.ServerAddress,
                        Id = networkInfo.Id
                    };
                    foreach (var tag in networkInfo.Tags)
                    {
                        copy.Tags.Add(tag);
                    }

                    node.Children.Add(new NetworkNode(copy, node));
                    node.Children.AddRange(CreateServerNodes(networkInfo.Children, node));
                }
            }
        }

        /// <summary>
        /// Walks the tree depth first and returns every favorite as a flat list of parentless
        /// nodes. A favorite group and its favorite children each produce their own node.
        /// </summary>
        private static IEnumerable<NetworkNode> CreateFavoriteNodes(IEnumerable<NetworkInfo> networkInfos)
        {
            foreach (var networkInfo in networkInfos)
            {
                if (networkInfo.IsFavorite)
                {
                    yield return new NetworkNode(networkInfo, null);
                }

                if (networkInfo.HasChildren)
                {
                    foreach (var child in CreateFavoriteNodes(networkInfo.Children))
                    {
                        yield return child;
                    }
                }
            }
        }

        public ObservableViewModel CurrentViewModel
        {
            get => _currentViewModel;
            private set
            {
                // Setting the same instance again does nothing, so nothing is disposed or
                // notified.
                if (Equals(value, _currentViewModel))
                {
                    return;
                }
                // The status bar view model is cached in _mainFormVM and shown again later, so it
                // must survive being replaced. Logout disposes it separately. Any other page view
                // model is disposed as soon as it is swapped out.
                if (!(_currentViewModel is StatusBarViewModel) && _currentViewModel is IDisposable dis)
                {
                    dis.Dispose();
                }

                _currentViewModel = value;

                RaisePropertyChanged(StringResources.GetString(4830));
                RaisePropertyChanged(StringResources.GetString(4866));
            }
        }

        public ConnectionState ConnectionState
        {
            get => _connectionState;
            private set
            {
                // SetProperty returns false when the value is unchanged. In that case none of the
                // notifications, command checks or icon updates below run.
                if (!SetProperty(ref _connectionState, value, StringResources.GetString(4892), null)) return;

                RaisePropertyChanged(StringResources.GetString(4926));
                RaisePropertyChanged(StringResources.GetString(4950));
                RaisePropertyChanged(StringResources.GetString(4980));
                CommandDisableLimitToVpn.InvalidateOnDispatcher();
                CommandDisableLimitToVpnForMinutes.InvalidateOnDispatcher();
                CommandEnableLimitToVpn.InvalidateOnDispatcher();
                RaisePropertyChanged(StringResources.GetString(5006));
                // Passing null makes RefreshAppIcon read the saved settings. It already sees the
                // new state because the field was set above.
                RefreshAppIcon(null);
            }
        }

        public Uri IconSource
        {
            get => _icon;
            private set
            {
                _icon = value;
                RaisePropertyChanged(nameof(IconSource));
            }
        }

        /// <summary>
        /// The 15 shown here has to match the delay used in DisableLimitToVpnForMinutes.
        /// </summary>
        public string DisableLimitForMinutesText => string.Format(ResourceNames.UI_Tray_DisableLimitToVpnForMinutes.ToString(), 15);

        public string TootTipText
        {
            get
            {
                // With no action text, only the configured base text is shown. Otherwise the base
                // text, a separator and the action text are joined.
                var actionTooltipText = ActionToolTipText();
                if (string.IsNullOrEmpty(actionTooltipText))
                {
                    return Configuration.GlobalConfig.Get(StringResources.GetString(5056));
                }
                return Configuration.GlobalConfig.Get(StringResources.GetString(5056)) + StringResources.GetString(5078) + actionTooltipText;
            }
        }

        /// <summary>
        /// Disconnect is offered in any state other than Disconnected, but only while at least one
        /// network is known.
        /// </summary>
        public bool CanDisconnect =>
            ConnectionState != ConnectionState.Disconnected && Context.GetNetworkTracker().GetNetworks().Any();

        public bool CanConnect => Context.GetNetworkTracker().GetNetworks().Any();

        public bool CanSettings =>
            CurrentViewModel is StatusBarViewModel
            || (CurrentViewModel is BackCommandViewModel && !(CurrentViewModel is SettingsViewModel));

        /// <summary>
        /// The limit commands are offered only when networks are known and the state is settled.
        /// That means Disconnected or Connected, and never Connecting or Disconnecting.
        /// </summary>
        public bool CanFirewall
        {
            get
            {
                if (!CanConnect)
                {
                    return false;
                }

                if (ConnectionState == ConnectionState.Disconnected)
                {
                    return true;
                }

                return ConnectionState == ConnectionState.Connected;
            }
        }

        public StatusBarViewModel MainFormVM
        {
            get
            {
                // Created on first read and kept until Logout disposes it and sets the field to
                // null. The next read after that builds a new one.
                if (_mainFormVM == null)
                {
                    _mainFormVM = new StatusBarViewModel(this);
                    _mainFormVM.PropertyChanged += HandleLogMessage;
                }
                return _mainFormVM;
            }
        }

        private void HandleLogMessage(object sender, PropertyChangedEventArgs e)
        {
            // Only one property of the status bar view model is forwarded. It is raised as the
            // same notification that follows connection and settings changes.
            if (e.PropertyName != StringResources.GetString(5088)) return;
            RaisePropertyChanged(StringResources.GetString(5006));
        }

        /// <summary>
        /// Works out the tray icon resource from the state and the settings. When e is null, the
        /// saved settings are read instead.
        /// </summary>
        public void RefreshAppIcon(AppSettings e = null)
        {
            if (e == null)
            {
                e = Context.AppSettings.Settings.GetAppSettings();
            }

            var connectionState = ConnectionState;
            // Disconnecting is shown with the Connecting icon, so each transition uses one icon.
            if (connectionState == ConnectionState.Disconnecting)
            {
                connectionState = ConnectionState.Connecting;
            }

            string str;
            // When disconnected with either limit flag set, a separate icon is used. In every
            // other case the name of the state enum is put into the resource path. Example:
            // Connected with colored icons off gives prefix + "Connected" + suffix.
            if (connectionState == ConnectionState.Disconnected
                && (e.SplitTunneling.LimitConnectivityToVpn || e.SplitTunneling.LimitAppsToVpn))
            {
                str = StringResources.GetString(5110) + (e.UseColoredIcons ? StringResources.GetString(5166) : "") + StringResources.GetString(5186);
            }
            else
            {
                str = StringResources.GetString(5198) + connectionState.ToString() + (e.UseColoredIcons ? StringResources.GetString(5166) : "") + StringResources.GetString(5186);
            }

            IconSource = new Uri(StringResources.GetString(5212) + str);
        }

        public ICommand CommandConnect { get; }
        public ICommand CommandDisconnect { get; }
        public ICommand CommandExit { get; }
        public RelayCommand CommandDisableLimitToVpn { get; }
        public RelayCommand CommandEnableLimitToVpn { get; }
        public RelayCommand CommandDisableLimitToVpnForMinutes { get; }

        public string FirewallMenuItemHeader => ResourceNames.Settings_Firewall.ToString();

        protected override void OnLanguageChanged(object sender, EventArgs e)
        {
            // Texts are localized, so the text notifications are raised again after the language
            // changes.
            base.OnLanguageChanged(sender, e);
            RaisePropertyChanged(StringResources.GetString(5006));
            RaisePropertyChanged(StringResources.GetString(5318));
        }

        /// <summary>
        /// Sets the connectivity limit to the given value and always clears the apps-only limit. It
        /// saves before applying the settings to the service, then refreshes the command states,
        /// the icon and the text bindings.
        /// </summary>
        private void UpdateLimitToVpn(bool limitToVpn)
        {
            Context.AppSettings.Settings.SplitTunneling.LimitConnectivityToVpn = limitToVpn;
            Context.AppSettings.Settings.SplitTunneling.LimitAppsToVpn = false;
            Context.AppSettings.Save();
            Context.ApplyServiceInterfaceSettings();

            CommandDisableLimitToVpn.InvalidateOnDispatcher();
            CommandEnableLimitToVpn.InvalidateOnDispatcher();
            CommandDisableLimitToVpnForMinutes.InvalidateOnDispatcher();
            RefreshAppIcon(null);
            RaisePropertyChanged(StringResources.GetString(5006));
        }

        public void ShowStartPage()
        {
            // The intro page is shown until IntroCompleted is set, and the login page after that.
            ShowPage(Context.AppSettings.Settings.IntroCompleted ? CalmeDorPages.Login : CalmeDorPages.Intro, null);
        }

        public void ShowFailureContactSupportPage(string message)
        {
            // Builds the settings page directly instead of calling ShowPage. This way it is still
            // shown when Settings is already the current page, which ShowPage would skip.
            var settings = new SettingsViewModel(this, new Calmedor.ViewModels.Settings.ConnectionLogVM(Context));
            settings.ChangeSelectedTab(SettingsTab.Support);

            var csvm = settings.ContactSupportVM;
            // The ticket is fixed to the crash type, and the failure message becomes the subject.
            csvm.TicketType = SupportTicketType.Crash;
            csvm.CanChangeTicketType = false;
            ((ContactSupport.ContactSupportViewModel)csvm).Subject = message;
            csvm.Message = ResourceNames.ContactSupport_UnexpectedErrorMsg.ToString();

            SetCurrentPage(settings, CalmeDorPages.Settings);
        }

        public void Logout()
        {
            _logger.Debug(string.Format(StringResources.GetString(5374), Context.ConnectManager.GetConnectionState()));

            // While not disconnected, the logout is deferred. DisconnectWithPendingAction starts
            // the disconnect, and OnConnectionStateChanged calls Logout again once the state is
            // Disconnected.
            if (Context.ConnectManager.GetConnectionState() != ConnectionState.Disconnected)
            {
                DisconnectWithPendingAction(PendingAction.Logout);
                return;
            }

            Context.AccountDataLoader.Cancel();

            // The cached status bar view model is unhooked and disposed, so the next session gets
            // a new one from MainFormVM.
            if (_mainFormVM != null)
            {
                _mainFormVM.PropertyChanged -= HandleLogMessage;
                _mainFormVM.Dispose();
                _mainFormVM = null;
            }

            Context.GetClientSession().Logout();
            Context.GetClientSession().Reset();

            Context.AppSettings.Settings.AccessToken = "";
            Context.AppSettings.Settings.Favorites.Clear();
            Context.AppSettings.Settings.Credentials = new App.Credentials.Credentials2();
            Context.AppSettings.Settings.ServerDetails = new ServerDetails();

            // The stored credentials are loaded, their username and password set to null, and then
            // written back through Protect.
            var credentials = Context.AppSettings.GetConfigStore().LoadCredentials();
            credentials.Password = null;
            credentials.Username = null;
            Context.AppSettings.Settings.Username = null;
            Context.AppSettings.GetConfigStore().Protect(credentials);

            Context.AppSettings.Settings.VpnType = DefaultVpnProtocol;
            Context.AppSettings.Save();

            // Runs after Save so that the start page sees the cleared settings. IntroCompleted is
            // not changed here, so a user who finished the intro lands on Login.
            ShowStartPage();
        }

        public void ShowPage(CalmeDorPages page, object parameter = null)
        {
            // Asking for the page already current does nothing, even with a different parameter.
            if (_currentPage == page)
                return;

            _logger.Debug(string.Format(StringResources.GetString(5428), page, parameter));

            ObservableViewModel newVm;
            switch (page)
            {
                case CalmeDorPages.None:
                    return;
                case CalmeDorPages.Intro:
                    newVm = new TrialStartViewModel(this);
                    break;
                case CalmeDorPages.PremiumTrialExpired:
                    newVm = new UpgradeViewModel(this);
                    break;
                case CalmeDorPages.Login:
                    newVm = new LoginViewModel(this);
                    break;
                case CalmeDorPages.Settings:
                {
                    var settings = new SettingsViewModel(this, new Calmedor.ViewModels.Settings.ConnectionLogVM(Context));
                    newVm = settings;
                    // The parameter can be a tab name, matched ignoring case, or a SettingsTab
                    // value. Any other value, or a name that does not parse, leaves the default
                    // tab.
                    if (!(parameter is string vmsName))
                    {
                        if (parameter is SettingsTab tab)
                        {
                            settings.ChangeSelectedTab(tab);
                        }
                    }
                    else if (Enum.TryParse(vmsName, true, out SettingsTab vmTab))
                    {
                        settings.ChangeSelectedTab(vmTab);
                    }
                    break;
                }
                case CalmeDorPages.MessageCenter:
                    newVm = new StartupViewModel(this, parameter);
                    break;
                case CalmeDorPages.PremiumTrial:
                    newVm = new TrialPromptViewModel(this, parameter);
                    break;
                case CalmeDorPages.PlanSelection:
                    newVm = new AccountViewModel(this, parameter);
                    break;
                case CalmeDorPages.Locations:
                {
                    // A parameter that is not a Locations mode falls back to the mode's default
                    // value.
                    var mode = parameter is LocationsMode m ? m : default;
                    newVm = new MultihopViewModel(this, mode);
                    break;
                }
                case CalmeDorPages.Main:
                    // The main page has no branch here; ShowMainPage has to be called for it.
                    throw new ArgumentOutOfRangeException(StringResources.GetString(5496), StringResources.GetString(5508));
                default:
                    throw new ArgumentOutOfRangeException(StringResources.GetString(5496), StringResources.GetString(5578));
            }

            SetCurrentPage(newVm, page);
        }

        public void NavigateBack()
        {
            if (_navigationStack.Count == 0)
            {
                _logger.Debug(StringResources.GetString(5624));
                return;
            }

            // Reset before popping so that the page being left is not pushed again, which would
            // make Back loop between two pages.
            _currentPage = CalmeDorPages.None;
            var page = _navigationStack.Pop();

            // The main page is rebuilt through ShowMainPage, which also clears what is left of the
            // stack. Any other page is constructed again with no parameter.
            if (page == CalmeDorPages.Main)
            {
                ShowMainPage(false, false);
            }
            else
            {
                ShowPage(page, null);
            }
        }

        public void ShowMainPage(bool refreshConnectionStatus, bool connected)
        {
            _logger.Debug(string.Format(StringResources.GetString(5702), refreshConnectionStatus, connected));
            // With _currentPage at None, SetCurrentPage pushes nothing, so the stack stays empty
            // after Clear.
            _currentPage = CalmeDorPages.None;
            _navigationStack.Clear();
            SetCurrentPage(MainFormVM, CalmeDorPages.Main);
            if (refreshConnectionStatus)
                Context.AccountDataLoader.SetConnectionState(connected, true, 0);
        }

        private void SetCurrentPage(ObservableViewModel vm, CalmeDorPages page)
        {
            // None means no page to return to, so it is never pushed; nor is a popup message,
            // which ShowPage cannot show again.
            if (_currentPage != CalmeDorPages.None && _currentPage != CalmeDorPages.SimplePopupMessage)
            {
                _navigationStack.Push(_currentPage);
            }
            _currentPage = page;
            CurrentViewModel = vm;
        }

        private void DisconnectWithPendingAction(PendingAction action)
        {
            // Showing the main page first makes the notification set below visible. It also means
            // MainFormVM has created _mainFormVM, so the field read on the next lines is not null.
            ShowMainPage(false, false);

            if (action == PendingAction.Logout)
            {
                MainFormVM.CurrentNotificationVM = _mainFormVM.NotificationFactory().CreateLogoutWarning();
            }
            else if (action == PendingAction.Exit)
            {
                MainFormVM.CurrentNotificationVM = _mainFormVM.NotificationFactory().CreateShutdownWarning();
            }

            _pendingAction = action;
            // The disconnect is started without being awaited. The pending action is finished by
            // OnConnectionStateChanged when Disconnected arrives.
            Context.ConnectManager.DisconnectAsync(false);
        }

        private string ActionToolTipText()
        {
            // When the settings report no changes, the not-logged-in text is used whatever the
            // connection state.
            if (!Context.AppSettings.HasChanges())
            {
                return ResourceNames.ToolTip_NotLoggedIn.ToString();
            }

            switch (ConnectionState)
            {
                case ConnectionState.Disconnected:
                {
                    var splitTunnel = Context.AppSettings.Settings.SplitTunneling;
                    // While disconnected, the firewall wording is used if either limit flag is on,
                    // matching the icon choice in RefreshAppIcon.
                    var format = splitTunnel.LimitConnectivityToVpn || splitTunnel.LimitAppsToVpn
                        ? ResourceNames.ToolTip_Disconnected_Firewall
                        : ResourceNames.ToolTip_Disconnected;
                    return string.Format(format.ToString(), MainFormVM.Country, MainFormVM.IPAddress);
                }
                case ConnectionState.Connecting:
                    return string.Format(ResourceNames.ToolTip_Connecting.ToString(), MainFormVM.SelectedServerDisplayName);
                case ConnectionState.Connected:
                    return string.Format(ResourceNames.ToolTip_Connected.ToString(), MainFormVM.Country, MainFormVM.IPAddress, new VpnProtocolViewModel(Context.ConnectManager.GetProtocol(), this).Name);
                case ConnectionState.Disconnecting:
                    return string.Format(ResourceNames.ToolTip_Disconnecting.ToString(), MainFormVM.SelectedServerDisplayName);
                default:
                    // For any other state this returns null, so the tooltip falls back to the base
                    // text alone.
                    return null;
            }
        }

        private void OnLogoutRequested(object sender, EventArgs e)
        {
            Logout();
        }

        private void OnConnectionStateChanged(object sender, ConnectionStateEventArgs args)
        {
            // The property is updated first so that bindings and icons reflect the new state
            // before a pending action runs.
            ConnectionState = args.GetState();

            if (args.GetState() != ConnectionState.Disconnected)
            {
                return;
            }

            var pendingAction = _pendingAction;
            if (pendingAction == PendingAction.Logout)
            {
                // Cleared before calling Logout. Logout now sees a Disconnected state from the
                // connect manager and goes through the full sign-out instead of deferring again.
                _pendingAction = PendingAction.None;
                Logout();
            }
            else if (pendingAction == PendingAction.Exit)
            {
                Context.RefreshState();
            }
        }

        private void OnServerDetailsChanged(object sender, ServerDetails details)
        {
            RaisePropertyChanged(StringResources.GetString(5006));
        }

        private void OnNoData(object sender, NoDataReason noDataReason)
        {
            // The account data loader may raise this off the UI thread, so the assignment is
            // marshalled through the dispatcher.
            DispatcherProvider.Current.Invoke<NoDataReason?>(() => MainFormVM.NoDataReason = noDataReason);
        }

        private async void ConnectToNode(object parameter)
        {
            var node = parameter as NetworkNode;
            // A parameter that is not a network node is ignored. A null parameter connects to the
            // network tracker's current network.
            if (parameter != null && node == null)
            {
                return;
            }

            // The two entry nodes from Servers are recognized by their type. They open the window
            // on the Locations page in the matching mode instead of connecting.
            if (node is StreamingServersNode)
            {
                Context.GetWindowDialogs().ShowWindow();
                ShowPage(CalmeDorPages.Locations, LocationsMode.Streaming);
                return;
            }

            if (node is MultihopServersNode)
            {
                Context.GetWindowDialogs().ShowWindow();
                ShowPage(CalmeDorPages.Locations, LocationsMode.Multihop);
                return;
            }

            // A custom network without a server address cannot be connected to, so the custom
            // editor is opened instead.
            if (node != null && node.IsCustomNetworkInfo && string.IsNullOrEmpty(node.NetworkInfo.ServerAddress))
            {
                Context.GetWindowDialogs().ShowWindow();
                ShowPage(CalmeDorPages.Locations, LocationsMode.EditCustom);
                return;
            }

            var info = node?.NetworkInfo ?? Context.GetNetworkTracker().Current;

            await MainFormVM.TryConnectToServerAsync(info, false);
        }

        /// <summary>
        /// Bound to CommandDisconnect. It calls ConnectInternalAsync on the status bar view model
        /// with fixed flags.
        /// </summary>
        private async void Connect(object parameter)
        {
            await MainFormVM.ConnectInternalAsync(false, true, false, false);
        }

        private void Exit(object parameter)
        {
            // When already disconnected, RefreshState is called at once without asking.
            if (Context.ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
            {
                Context.RefreshState();
                return;
            }

            var result = Context.GetWindowDialogs().ShowMessageBox(
                ResourceNames.ConfirmExitWhenConnected_Msg,
                ResourceNames.ConfirmExitWhenConnected_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // On Yes, the exit continues after the disconnect finishes; on No, nothing changes.
            if (result == MessageBoxResult.Yes)
            {
                DisconnectWithPendingAction(PendingAction.Exit);
            }
        }

        private void DisableLimitToVpn(object parameter)
        {
            UpdateLimitToVpn(false);
        }

        /// <summary>
        /// Offered only while the connectivity limit is on. CanDisableLimitToVpnForMinutes uses the
        /// same check.
        /// </summary>
        private bool CanDisableLimitToVpn()
        {
            return CanFirewall && Context.AppSettings.Settings.SplitTunneling.LimitConnectivityToVpn;
        }

        private void EnableLimitToVpn(object parameter)
        {
            UpdateLimitToVpn(true);

            // Turning the limit back on by hand also cancels a pending timed re-enable, so the
            // timer cannot fire later.
            var timer = _disableLimitToVpnForMinutesTimer;
            if (timer != null)
            {
                timer.Dispose();
            }
            _disableLimitToVpnForMinutesTimer = null;
        }

        private bool CanEnableLimitToVpn()
        {
            return CanFirewall && !Context.AppSettings.Settings.SplitTunneling.LimitConnectivityToVpn;
        }

        private void DisableLimitToVpnForMinutes(object parameter)
        {
            UpdateLimitToVpn(false);
            // The timer is created unarmed. Change sets a 15-minute due time with a zero period,
            // which makes the callback fire once.
            _disableLimitToVpnForMinutesTimer = new Timer(OnDisableLimitToVpnTimerElapsed);
            _disableLimitToVpnForMinutesTimer.Change(TimeSpan.FromMinutes(15d), TimeSpan.FromSeconds(0d));
        }

        /// <summary>
        /// Runs on a thread-pool thread and turns the limit back on, on the UI thread, after the
        /// 15 minutes.
        /// </summary>
        private void OnDisableLimitToVpnTimerElapsed(object state)
        {
            DispatcherProvider.Current.Invoke(() =>
            {
                // If EnableLimitToVpn already disposed the timer and set the field to null, the
                // callback does nothing.
                var timer = _disableLimitToVpnForMinutesTimer;
                if (timer == null)
                    return;

                UpdateLimitToVpn(true);
                timer.Dispose();
                _disableLimitToVpnForMinutesTimer = null;
            });
        }

        private bool CanDisableLimitToVpnForMinutes()
        {
            return CanFirewall && Context.AppSettings.Settings.SplitTunneling.LimitConnectivityToVpn;
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            // Raises the notification that OnNetworksChanged raises, plus the three raised after a
            // state change, and has the three limit commands check again whether they can run.
            RaisePropertyChanged(StringResources.GetString(12866));
            RaisePropertyChanged(StringResources.GetString(4926));
            RaisePropertyChanged(StringResources.GetString(4950));
            RaisePropertyChanged(StringResources.GetString(4980));
            CommandDisableLimitToVpn.InvalidateOnDispatcher();
            CommandEnableLimitToVpn.InvalidateOnDispatcher();
            CommandDisableLimitToVpnForMinutes.InvalidateOnDispatcher();
        }

        private void OnAppSettingsChanged(object sender, AppSettings e)
        {
            CommandDisableLimitToVpn.InvalidateOnDispatcher();
            CommandEnableLimitToVpn.InvalidateOnDispatcher();
            CommandDisableLimitToVpnForMinutes.InvalidateOnDispatcher();
            // The settings from the event are passed along, so the icon uses them rather than
            // reading the settings again.
            RefreshAppIcon(e);
            RaisePropertyChanged(StringResources.GetString(5006));
        }

        private void OnNetworksChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(StringResources.GetString(12866));
        }

        private void OnMessageReceived(object sender, ExpiringMessage info)
        {
            switch (info.GetChannel().State)
            {
                // A popup is shown as a page of its own. SetCurrentPage never pushes that page, so
                // Back skips over it. Closing the popup returns to the main page.
                case MessageStatus.Popup:
                {
                    var popup = new ImagePreviewItem(info, new RelayCommand(ClosePopup, null), Context);
                    SetCurrentPage(popup, CalmeDorPages.SimplePopupMessage);
                    popup.ToggleBlocked();
                    Context.GetWindowDialogs().ShowWindow();
                    return;
                }
                case MessageStatus.Inbox:
                    // Inbox messages open the message center with the message id as the parameter
                    // and bring the window forward.
                    ShowPage(CalmeDorPages.MessageCenter, info.Message.Id);
                    Context.GetWindowDialogs().ShowWindow();
                    return;
                case MessageStatus.Notification:
                    // Notifications are shown as a banner on the main page, so the main page is
                    // shown first if another page is current.
                    if (!ReferenceEquals(CurrentViewModel, MainFormVM))
                    {
                        ShowMainPage(false, false);
                    }

                    MainFormVM.FaMessageVM = new FaMessageVM(
                        info.GetChannel(),
                        link => OnMessageLinkClicked(info, link),
                        () => OnMessageDetailsRequested(info));
                    return;
                default:
                    // Any other status is only logged, along with the channel type.
                    _logger.Warn(StringResources.GetString(29106) + info.GetChannel().Type);
                    return;
            }
        }

        private void ClosePopup(object parameter)
        {
            ShowMainPage(false, false);
        }

        private void OnMessageLinkClicked(ExpiringMessage info, string link)
        {
            // A link equal to the marker alone clears the banner and opens the message center for
            // this message.
            if (link == StringResources.GetString(29182))
            {
                MainFormVM.FaMessageVM = null;
                ShowPage(CalmeDorPages.MessageCenter, info.Message.Id);
                return;
            }

            // A link without the marker prefix is treated as a URL and opened outside the app.
            if (!link.StartsWith(StringResources.GetString(29182)))
            {
                SafeUrlOpener.TryOpenUrl(link);
                return;
            }

            var page = CalmeDorPages.None;
            object vmParameter = null;
            try
            {
                // The remainder after the marker prefix is a page name, optionally followed by '#'
                // and a Locations mode or Settings tab name, matched ignoring case.
                var parts = link.Remove(0, StringResources.GetString(29182).Length).Split('#');
                // Example: marker + "Settings#support" gives the Settings page with the Support
                // tab. If parsing fails, the error is logged, and the page or parameter parsed so
                // far is kept.
                page = (CalmeDorPages)Enum.Parse(typeof(CalmeDorPages), parts[0], true);
                if (parts.Length > 1)
                {
                    if (page == CalmeDorPages.Locations)
                    {
                        vmParameter = (LocationsMode)Enum.Parse(typeof(LocationsMode), parts[1], true);
                    }
                    else if (page == CalmeDorPages.Settings)
                    {
                        vmParameter = (SettingsTab)Enum.Parse(typeof(SettingsTab), parts[1], true);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(StringResources.GetString(29188) + link, e);
            }

            MainFormVM.FaMessageVM = null;
            // If the page could not be parsed it stays None, and ShowPage returns without
            // navigating, though the banner is already cleared.
            ShowPage(page, vmParameter);
        }

        private void OnMessageDetailsRequested(ExpiringMessage info)
        {
            MainFormVM.FaMessageVM = null;
            // The banner is always cleared. Messages whose channel has a payload entry stop here.
            if (info.GetChannel().HasPayloadEntry)
            {
                return;
            }

            var item = new MessageItem(info, Context);
            // The message is wrapped and toggled, and then the status bar reloads its message
            // list.
            item.ToggleBlocked();
            MainFormVM.RefreshMessages();
        }

        /// <summary>
        /// The Streaming and Multihop entry nodes carry only a display name. ConnectToNode tells
        /// them apart from real servers by their type alone.
        /// </summary>
        private class StreamingServersNode : NetworkNode
        {
            public StreamingServersNode() : base(new NetworkInfo { DisplayName = ResourceNames.Servers_Streaming.ToString() }, null)
            {
            }
        }

        private class MultihopServersNode : NetworkNode
        {
            public MultihopServersNode() : base(new NetworkInfo { DisplayName = ResourceNames.NewMultihopVpn_Tab.ToString() }, null)
            {
            }
        }

        /// <summary>
        /// What to do once a disconnect started by Logout or Exit has finished.
        /// </summary>
        private enum PendingAction
        {
            None = 0,
            Logout = 1,
            Exit = 2
        }
    }
}
