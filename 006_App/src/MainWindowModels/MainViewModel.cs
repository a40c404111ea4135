/*
 * Acts as the top-level view model for the main window and its tray menu. It decides which page
 * view model is current, keeping a stack of earlier pages for back navigation. It also builds the
 * tray server tree and derives the tray icon, tooltip and command availability from the connection
 * state and firewall settings. The constructor subscribes to context events, and those handlers
 * drive most updates. Logout and exit while a VPN connection is up are deferred: a disconnect is
 * requested, and the action finishes when the Disconnected state arrives, or the app shuts down
 * after a 10-second timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Configuration;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.Core;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using Calmedor.Services;
using Calmedor.ViewModels;
using Calmedor.ViewModels.Locations;
using Calmedor.ViewModels.Main;
using Calmedor.ViewModels.Settings;
using wVTCZHMZEfvfGV1rQ1X;

namespace MainWindowModels
{
	internal class MainViewModel : ViewModelBase, IConnectionViewModel
	{
		#region Fields

		/// <summary>
		/// Icon paths are built as prefix + folder + state name or firewall name + optional colored
		/// suffix + extension; see RefreshAppIcon for a worked example.
		/// </summary>
		private const string IconUriPrefix = "pack://application:,,,/";
		private const string ConnectionIconPrefix = "Resources/TrayIcons/";
		private const string FirewallIconName = "Resources/TrayIcons/Firewall";
		private const string ColoredIconSuffix = "_Colored";
		private const string IconFileExtension = ".ico";
		/// <summary>
		/// A message link equal to this prefix alone opens the message center, and one that starts
		/// with it names an in-app page; any other link is opened as a URL.
		/// </summary>
		private const string InternalLinkPrefix = "#";

		private readonly ILogger logger;
		private ConnectionState connectionState;
		/// <summary>
		/// Kept as object and cast on read; the setter of CurrentViewModel disposes the previous
		/// value unless it is the cached main form view model.
		/// </summary>
		private object currentViewModel;
		private object iconSource;
		/// <summary>
		/// One-shot 10-second timer started by BeginPendingAction; if it fires before the
		/// Disconnected event, the app shuts down.
		/// </summary>
		private Timer disconnectTimer;
		/// <summary>
		/// Action to finish once the connection reaches Disconnected; it is read and cleared in
		/// OnConnectionStateChanged.
		/// </summary>
		private PendingAction pendingAction;
		/// <summary>
		/// Created lazily by MainFormVM and reused across navigation; Logout disposes it and sets
		/// it to null so the next access builds a fresh one.
		/// </summary>
		private MainFormViewModel mainFormVM;
		/// <summary>
		/// Page currently shown; None means no page is recorded, so the next navigation pushes
		/// nothing onto backPages.
		/// </summary>
		private CalmeDorPages defaultPage = CalmeDorPages.None;
		private readonly Stack<CalmeDorPages> backPages = new Stack<CalmeDorPages>();
		/// <summary>
		/// One-shot 15-minute timer that turns the firewall back on after
		/// DisableLimitToVpnForMinutes.
		/// </summary>
		private Timer timer;
		private readonly PricingPagesViewModel pricingPages;
		private readonly ICommand commandConnect;
		private readonly ICommand commandDisconnect;
		private readonly ICommand commandExit;
		private readonly ActionCommand commandDisableLimitToVpn;
		private readonly ActionCommand commandEnableLimitToVpn;
		private readonly ActionCommand commandDisableLimitToVpnForMinutes;
		#endregion

		#region Properties

		public string Title
		{
			get { return GlobalConfig.Get(Resources.Application_AppTitle); }
		}

		public PricingPagesViewModel PricingPages
		{
			get { return this.pricingPages; }
		}

		/// <summary>
		/// Rebuilt on every read, so raising a change notification for Servers, as
		/// OnServerListChanged and OnFavoritesChanged do, makes bindings pick up a fresh tree.
		/// </summary>
		public IEnumerable<ServerNode> Servers
		{
			get
			{
				List<ServerNode> result = new List<ServerNode>();
				// The main list leaves out streaming, upgrade and temporarily unavailable entries;
				// streaming entries are reached through StreamingGroupNode instead.
				result.AddRange(CreateServerNodes(
					this.Context.GetNetworkInfoProvider().GetNetworkInfos().Where(x => !x.IsStreaming && !x.IsUpgrade && !x.IsTemporarilyUnavailable),
					null));
				// Favorites are searched in every non-upgrade entry, nested ones included, and are
				// flattened into a single level with no parent.
				List<ServerNode> favorites = new List<ServerNode>(GetFavoriteNodes(
					this.Context.GetNetworkInfoProvider().GetNetworkInfos().Where(x => !x.IsUpgrade)));

				if (favorites.Count > 0)
				{
					// Favorites go right after the entry with Id -1; if there is none, FindIndex
					// returns -1 and the group goes to index 0.
					int favoritesIndex = result.FindIndex(x => x.NetworkInfo.Id == -1) + 1;
					ServerNode favoriteRoot = new ServerNode(new NetworkInfo { DisplayName = ResourceNames.Servers_Favorites.ToString(), Flag = "favorites" }, null);
					favoriteRoot.Children.AddRange(favorites);
					result.Insert(favoritesIndex, favoriteRoot);
				}

				bool hasStreamingServers = this.Context.GetNetworkInfoProvider().GetNetworkInfos().Any(x => x.IsStreaming && !x.IsUpgrade);
				// Computed after the favorites group is inserted, so the special groups land after
				// the last entry with a negative Id, or at index 0 when there is none.
				int nextIndex = result.FindLastIndex(x => x.NetworkInfo.Id < 0);

				if (hasStreamingServers)
				{
					// Post-increment makes the multihop group follow the streaming group: if the
					// last negative Id sits at index 2, streaming goes to 3 and multihop to 4.
					result.Insert(nextIndex++ + 1, new StreamingGroupNode());
				}

				if (this.Context.AppSettings.Settings.Multihop.CanUseMultihop)
				{
					result.Insert(nextIndex++ + 1, new MultihopGroupNode());
				}

				return result;
			}
		}

		public IVpnRecoveryCommands CurrentViewModel
		{
			get { return (IVpnRecoveryCommands)this.currentViewModel; }
			// Nothing happens when the same instance is assigned again, so the current view model
			// is not disposed and no notification is raised.
			private set 
			{ 
				if (!Equals(value, this.currentViewModel))
				{
					if (!(this.currentViewModel is MainFormViewModel) && this.currentViewModel is IDisposable disposable)
					{
						disposable.Dispose();
					}
					this.currentViewModel = value;
					this.RaisePropertyChanged(nameof(CurrentViewModel));
					// CanSettings depends on the type of the current view model, so it is
					// re-raised with each change.
					this.RaisePropertyChanged(nameof(CanSettings));
				}
			}
		}

		public ConnectionState ConnectionState
		{
			get
			{
				return this.connectionState;
			}
			private set
			{
				// SetProperty returns true only when the value changed; the dependent menu states,
				// commands, tooltip and icon are refreshed just in that case.
				if (this.SetProperty(ref this.connectionState, value, nameof(ConnectionState), null))
				{
					RaisePropertyChanged(nameof(CanDisconnect));
					RaisePropertyChanged(nameof(CanConnect));
					RaisePropertyChanged(nameof(CanFirewall));
					CommandDisableLimitToVpn.RaiseCanExecuteChanged();
					CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
					CommandEnableLimitToVpn.RaiseCanExecuteChanged();
					RaisePropertyChanged(nameof(TootTipText));
					RefreshAppIcon();
				}
			}
		}

		public Uri IconSource
		{
			get { return this.iconSource as Uri; }
			// The setter raises a change notification so bindings see each new icon.
			private set { this.iconSource = value; this.RaisePropertyChanged(nameof(IconSource)); }
		}

		#region TrayMenu

		public string DisableLimitForMinutesText
		{
			// The 15 here matches the delay used by DisableLimitToVpnForMinutes.
			get { return string.Format(ResourceNames.UI_Tray_DisableLimitToVpnForMinutes.ToString(), 15); }
		}

		public string TootTipText
		{
			get
			{
				// When GetStatusToolTip returns null or empty, as it does for an unhandled state,
				// the tooltip is the app title alone.
				string statusToolTip = GetStatusToolTip();

				if (!string.IsNullOrEmpty(statusToolTip))
				{
					return Configuration.GlobalConfig.Get(Resources.Application_AppTitle) +
						   Environment.NewLine +
						   statusToolTip;
				}

				return Configuration.GlobalConfig.Get(Resources.Application_AppTitle);
			}
		}

		public bool CanDisconnect
		{
			get {
				if (this.ConnectionState != ConnectionState.Disconnected)
				{
					// Disconnect is offered only when the state is not Disconnected and the
					// provider has at least one network entry.
					return this.Context.GetNetworkInfoProvider().GetNetworkInfos().Any();
				}
				return false;
			}
		}

		public bool CanConnect
		{
			get { return this.Context.GetNetworkInfoProvider().GetNetworkInfos().Any();
			}
		}

		public bool CanSettings
		{
			// True for the main form; false for anything that is not a ViewModelBase; otherwise
			// true unless Settings is already showing.
			get
			{
				if (this.CurrentViewModel is MainFormViewModel)
				{
					return true;
				}
				if (!(this.CurrentViewModel is ViewModelBase))
				{
					return false;
				}
				return !(this.CurrentViewModel is SettingsVM);
			}
		}

		public bool CanFirewall
		{
			// Firewall toggles need a non-empty server list and are blocked while Connecting or
			// Disconnecting; they are allowed only when Disconnected or Connected.
			get
			{
				if (this.CanConnect)
				{
					if (this.ConnectionState != ConnectionState.Disconnected)
					{
						return this.ConnectionState == ConnectionState.Connected;
					}
					return true;
				}
				return false;
			}
		}
		#endregion

		public MainFormViewModel MainFormVM
		{
			get
			{
				// The main form view model is created on first access, and its PropertyChanged
				// subscription is removed again in Logout before it is disposed.
				if (this.mainFormVM == null)
				{
					this.mainFormVM = new MainFormViewModel(this);
					this.mainFormVM.PropertyChanged += OnMainFormVmChanged;
				}
				return this.mainFormVM;
			}
		}

		public ICommand CommandConnect
		{
			get { return this.commandConnect; }
		}

		public ICommand CommandDisconnect
		{
			get { return this.commandDisconnect; }
		}

		public ICommand CommandExit
		{
			get { return this.commandExit; }
		}

		public ActionCommand CommandDisableLimitToVpn
		{
			get { return this.commandDisableLimitToVpn; }
		}

		public ActionCommand CommandEnableLimitToVpn
		{
			get { return this.commandEnableLimitToVpn; }
		}

		public ActionCommand CommandDisableLimitToVpnForMinutes
		{
			get { return this.commandDisableLimitToVpnForMinutes; }
		}

		public string FirewallMenuItemHeader
		{
			get { return ResourceNames.Settings_Firewall.ToString(); }
		}

		private void OnMainFormVmChanged(object sender, PropertyChangedEventArgs e)
		{
			// The tooltip reads country, IP and server name from the main form, so a CanDisconnect
			// change there is passed on as a tooltip change.
			if (string.Equals(e.PropertyName, nameof(CanDisconnect)))
			{
				RaisePropertyChanged(nameof(TootTipText));
			}
		}


		#endregion


		#region Construction

		public MainViewModel(AppContext context)
			: base(context)
		{
			// The constructor creates the commands with their CanExecute checks and then
			// subscribes to the context events that drive all later updates.
			this.logger = LoggerFactory.Get(nameof(MainViewModel));

			this.pricingPages = new PricingPagesViewModel(base.Context);

			this.commandConnect = new ActionCommand(this.ConnectToServer, null);
			this.commandDisconnect = new ActionCommand(this.Disconnect, null);
			this.commandExit = new ActionCommand(this.Exit, null);
			this.commandDisableLimitToVpn = new ActionCommand(this.DisableLimitToVpn, this.CanDisableLimitToVpn);
			this.commandEnableLimitToVpn = new ActionCommand(this.EnableLimitToVpn, this.CanEnableLimitToVpn);
			this.commandDisableLimitToVpnForMinutes = new ActionCommand(this.DisableLimitToVpnForMinutes, this.CanDisableLimitToVpnForMinutes);

			context.LogoutRequested += this.OnLogoutRequested;
			context.ConnectManager.ConnectionStateChanged += this.OnConnectionStateChanged;
			context.AppSettings.Settings.MultihopSettingsChanged += this.OnMultihopSettingsChanged;
			context.AccountDataLoader.NoDataReceived += this.OnNoDataReceived;
			context.GetNetworkInfoProvider().Changed += this.OnServerListChanged;
			context.AppSettings.Settings.TrayIconSettingsChanged += this.OnTrayIconSettingsChanged;
			context.AppSettings.Settings.FavoritesChanged += this.OnFavoritesChanged;
			context.MessageCenter.MessageReceived += this.OnMessageReceived;
		}
		#endregion

		#region Methods

		/// <summary>
		/// Lazy iterator: each node is yielded before its children are added, so its Children list
		/// is filled only when enumeration moves on; Servers consumes it fully through AddRange.
		/// </summary>
		private static IEnumerable<ServerNode> CreateServerNodes(IEnumerable<NetworkInfo> networkInfos, ServerNode parent)
		{
			foreach (NetworkInfo networkInfo in networkInfos)
			{
				ServerNode node = new ServerNode(networkInfo, parent);
				yield return node;

				if (networkInfo.HasChildren)
				{
					// A group gets a first child that copies its display name, flag, hostname, id
					// and tags, followed by nodes for its real children built recursively with the
					// group as parent.
					NetworkInfo groupEntry = new NetworkInfo();
					groupEntry.DisplayName = networkInfo.DisplayName;
					groupEntry.Flag = networkInfo.Flag;
					groupEntry.Hostname = networkInfo.Hostname;
					groupEntry.Id = networkInfo.Id;
					foreach (string tag in networkInfo.Tags)
					{
						groupEntry.Tags.Add(tag);
					}
					node.Children.Add(new ServerNode(groupEntry, node));
					node.Children.AddRange(CreateServerNodes(networkInfo.Children, node));
				}
			}
		}

		/// <summary>
		/// Depth-first walk that yields a parentless node for each favorite at any depth; a
		/// favorite that has children is yielded, and its favorite children are yielded as well.
		/// </summary>
		private static IEnumerable<ServerNode> GetFavoriteNodes(IEnumerable<NetworkInfo> networkInfos)
		{
			foreach (NetworkInfo networkInfo in networkInfos)
			{
				if (networkInfo.IsFavorite)
				{
					yield return new ServerNode(networkInfo, null);
				}

				if (networkInfo.HasChildren)
				{
					foreach (ServerNode child in GetFavoriteNodes(networkInfo.Children))
					{
						yield return child;
					}
				}
			}
		}

		/// <summary>
		/// Callers may pass the settings they just received; otherwise they are read from app
		/// settings.
		/// </summary>
		public void RefreshAppIcon(TrayIconSettings trayIconSettings = null)
		{
			if (trayIconSettings == null)
			{
				trayIconSettings = this.Context.AppSettings.Settings.GetTrayIconSettings();
			}

			ConnectionState state = this.ConnectionState;
			// Disconnecting uses the same icon as Connecting.
			if (state == ConnectionState.Disconnecting)
			{
				state = ConnectionState.Connecting;
			}

			string iconPath;
			// The firewall icon replaces the Disconnected icon when the firewall or the
			// limit-to-VPN option is on.
			if (state == ConnectionState.Disconnected &&
				(trayIconSettings.Firewall.FirewallEnabled || trayIconSettings.Firewall.LimitAppsToVpn))
			{
				iconPath = FirewallIconName + (trayIconSettings.UseColoredIcons ? ColoredIconSuffix : "") + IconFileExtension;
			}
			else
			{
				iconPath = ConnectionIconPrefix + state.ToString() + (trayIconSettings.UseColoredIcons ? ColoredIconSuffix : "") + IconFileExtension;
			}

			this.IconSource = new Uri(IconUriPrefix + iconPath);
		}

		protected override void OnLanguageChanged(object sender, EventArgs e)
		{
			base.OnLanguageChanged(sender, e);

			this.RaisePropertyChanged(nameof(TootTipText));
			this.RaisePropertyChanged(nameof(FirewallMenuItemHeader));
		}

		/// <summary>
		/// Every firewall toggle also turns off LimitAppsToVpn, then saves settings before applying
		/// them to the service interface. It refreshes the three firewall commands, the icon and
		/// the tooltip, which all depend on these flags.
		/// </summary>
		private void SetFirewallEnabled(bool enabled)
        {
            this.Context.AppSettings.Settings.Firewall.FirewallEnabled = enabled;
            this.Context.AppSettings.Settings.Firewall.LimitAppsToVpn = false;
            this.Context.AppSettings.Save();
            this.Context.ApplyServiceInterfaceSettings();
            this.CommandDisableLimitToVpn.RaiseCanExecuteChanged();
            this.CommandEnableLimitToVpn.RaiseCanExecuteChanged();
            this.CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
            this.RefreshAppIcon();
            this.RaisePropertyChanged(nameof(this.TootTipText));
        }

        public void NavigateToStartPage()
        {
            // Users who have logged in before go to the Login page; others see the Intro page.
            if (this.Context.AppSettings.Settings.HasLoggedInBefore)
            {
                this.ShowPage(CalmeDorPages.Login);
            }
            else
            {
                this.ShowPage(CalmeDorPages.Intro);
            }
        }

        public void ShowFailureContactSupportPage(string exceptionContent)
        {
            // Opens Settings on the Support tab with a crash ticket that cannot change type,
            // prefilled with the exception text and an unexpected-error message.
            SettingsVM settings = new SettingsVM(this, null);
            settings.SelectTab(SettingsTab.Support);
            var vm = settings.ContactSupportVM;
            vm.TicketType = SupportTicketType.Crash;
            vm.CanChangeTicketType = false;
            vm.AppendTicketInfo(exceptionContent);
            vm.Message = ResourceNames.ContactSupport_UnexpectedErrorMsg.ToString();
            this.SetCurrentPageAsBackPage(settings, CalmeDorPages.Settings);
        }

        public void Logout()
        {
            this.logger.Debug($"Logout {this.Context.ConnectManager.GetConnectionState()}");
            // While a connection is not Disconnected, logout is deferred: BeginPendingAction
            // disconnects, and OnConnectionStateChanged calls Logout again once Disconnected
            // arrives.
            if (this.Context.ConnectManager.GetConnectionState() != ConnectionState.Disconnected)
            {
                this.BeginPendingAction(PendingAction.Logout);
                return;
            }
            this.Context.AccountDataLoader.Cancel();
            // The main form view model is unsubscribed, disposed and cleared, so the next user
            // gets a new instance.
            this.mainFormVM.PropertyChanged -= OnMainFormVmChanged;
            this.mainFormVM.Dispose();
            this.mainFormVM = null;
            this.Context.GetAccount().Logout();
            this.Context.GetAccount().Clear();
            this.Context.AppSettings.Settings.LoginEmail = "";
            this.Context.AppSettings.Settings.SeenMessageIds.Clear();
            this.Context.AppSettings.Settings.StartupOptions = new StartupOptions();
            this.Context.AppSettings.Settings.Multihop = new MultihopSettings();
            // Stored credentials are decrypted, their username and password cleared, and the
            // result re-protected, so the credential store remains in place but empty.
            HashInfo credentials = this.Context.AppSettings.GetCredentialStore().Unprotect();
            credentials.Username = null;
            credentials.Password = null;
            this.Context.AppSettings.Settings.Username = null;
            this.Context.AppSettings.GetCredentialStore().Protect(credentials);
            this.Context.AppSettings.Settings.VpnProtocol = VpnProtocol.None;
            this.Context.AppSettings.Save();
            this.NavigateToStartPage();
        }

        public void ShowPage(CalmeDorPages page, object obj = null)
        {
            // Asking for the page already shown does nothing: no new view model is built and
            // nothing is pushed.
            if (this.defaultPage == page)
            {
                return;
            }
            this.logger.Debug($"ShowPage {page} {obj}");
            IVpnRecoveryCommands settingVM;
            switch (page)
            {
                case CalmeDorPages.None:
                    return;
                case CalmeDorPages.Intro:
                    settingVM = new IntroVM(this);
                    break;
                case CalmeDorPages.Login:
                    settingVM = new LoginVM(this);
                    break;
                case CalmeDorPages.PremiumTrial:
                    settingVM = new PremiumTrialVM(this, obj);
                    break;
                case CalmeDorPages.PremiumTrialExpired:
                    settingVM = new PremiumTrialExpiredVM(this);
                    break;
                case CalmeDorPages.Main:
                    // The main page must be shown through ShowMainPage, which reuses the cached
                    // main form view model and clears the back stack.
                    throw new ArgumentOutOfRangeException(nameof(page), "ShowMainPage");
                case CalmeDorPages.MessageCenter:
                    settingVM = new MessageCenterVM(this, obj);
                    break;
                case CalmeDorPages.Settings:
                    SettingsVM settings = new SettingsVM(this, null);
                    settingVM = settings;
                    // The tab may come as a string, parsed case-insensitively, or as a
                    // SettingsTab; an unparsable string leaves the default tab selected.
                    if (obj is string s)
                    {
                        if (Enum.TryParse(s, true, out SettingsTab parsedTab))
                        {
                            settings.SelectTab(parsedTab);
                        }
                    }
                    else if (obj is SettingsTab stab)
                    {
                        settings.SelectTab(stab);
                    }
                    break;
                case CalmeDorPages.PlanSelection:
                    settingVM = new PlanSelectionVM(this, obj);
                    break;
                case CalmeDorPages.Locations:
                    // Any argument that is not a Mode opens Locations in the default mode.
                    Mode mode = obj is Mode selectedMode ? selectedMode : default(Mode);
                    settingVM = new LocationsVM(this, mode);
                    break;
                default:
                    // Pages without a case here, such as SimplePopupMessage, are rejected; popups
                    // are shown through SetCurrentPageAsBackPage in OnMessageReceived.
                    throw new ArgumentOutOfRangeException(nameof(page), "ShowSimplePopupMessage");
            }
            this.SetCurrentPageAsBackPage(settingVM, page);
        }

        public void NavigateBack()
        {
            if (this.backPages.Count == 0)
            {
                this.logger.Debug("NavigateBack without backpage");
                return;
            }

            // Clearing the current page first means the page being left is not pushed again, and
            // the same-page check in ShowPage cannot block returning to it.
            this.defaultPage = CalmeDorPages.None;
            var backPage = this.backPages.Pop();
            if (backPage == CalmeDorPages.Main)
            {
                this.ShowMainPage(false, false);
            }
            else
            {
                this.ShowPage(backPage);
            }
        }

        /// <summary>
        /// Main is the root of navigation: the back stack is emptied, and with the current page set
        /// to None nothing is pushed when the main form is shown.
        /// </summary>
        public void ShowMainPage(bool refreshAccountData, bool fromLogin)
        {
			this.logger.Debug($"ShowMainPage {refreshAccountData} {fromLogin}");
			this.defaultPage = CalmeDorPages.None;
			this.backPages.Clear();
			this.SetCurrentPageAsBackPage(this.MainFormVM, CalmeDorPages.Main);
			if (refreshAccountData)
			{
				// A reload is requested only when asked for; fromLogin is passed on to the account
				// data loader.
				this.Context.AccountDataLoader.Reload(fromLogin, true, 0);
			}
		}

        private void SetCurrentPageAsBackPage(IVpnRecoveryCommands settingVM, CalmeDorPages page)
        {
            // The page being left is pushed first; nothing is pushed from None, as after
            // NavigateBack or at startup, or from a popup message, which cannot be shown again.
            if (this.defaultPage != CalmeDorPages.None && this.defaultPage != CalmeDorPages.SimplePopupMessage)
            {
                this.backPages.Push(this.defaultPage);
            }
            this.defaultPage = page;
            this.CurrentViewModel = settingVM;
        }

        /// <summary>
        /// The main page is shown with a logout or exit notification, and a 10-second one-shot
        /// shutdown timer is started.
        /// </summary>
        private void BeginPendingAction(PendingAction action)
        {
            this.ShowMainPage(false, false);
            if (action == PendingAction.Logout)
            {
                this.MainFormVM.CurrentNotificationVM =
                    this.mainFormVM.GetNotifications().CreateLogoutNotification();
            }
            else if (action == PendingAction.Exit)
            {
                this.MainFormVM.CurrentNotificationVM =
                    this.mainFormVM.GetNotifications().CreateExitNotification();
            }
            this.disconnectTimer = new Timer(OnDisconnectTimeout, null, 10000, Timeout.Infinite);
            // The action is recorded before the disconnect request, so the state-change handler
            // finds it even if Disconnected arrives during that call.
            this.pendingAction = action;
            this.Context.ConnectManager.Disconnect(false);
        }

        private string GetStatusToolTip()
        {
            // Without a login, the not-logged-in text is shown whatever the connection state.
            if (!this.Context.AppSettings.IsLoggedIn())
            {
                return ResourceNames.ToolTip_NotLoggedIn.ToString();
            }
            object name;
            switch (this.ConnectionState)
            {
                case ConnectionState.Disconnected:
                    if (this.Context.AppSettings.Settings.Firewall.FirewallEnabled || this.Context.AppSettings.Settings.Firewall.LimitAppsToVpn)
                    {
                        name = ResourceNames.ToolTip_Disconnected_Firewall;
                    }
                    else
                    {
                        name = ResourceNames.ToolTip_Disconnected;
                    }
                    // The disconnected texts are formatted with the country and IP address from
                    // the main form.
                    return string.Format(name.ToString(), this.MainFormVM.Country, this.MainFormVM.IPAddress);
                case ConnectionState.Connecting:
                    return string.Format(ResourceNames.ToolTip_Connecting.ToString(), this.MainFormVM.SelectedServerDisplayName);
                case ConnectionState.Connected:
                    // The connected text adds the name of the VPN protocol currently used by the
                    // connect manager.
                    return string.Format(
                        ResourceNames.ToolTip_Connected.ToString(),
                        this.MainFormVM.Country,
                        this.MainFormVM.IPAddress,
                        new AvailableServerDataV3(this.Context.ConnectManager.GetVpnProtocol(), this).Name);
                case ConnectionState.Disconnecting:
                    return string.Format(ResourceNames.ToolTip_Disconnecting.ToString(), this.MainFormVM.SelectedServerDisplayName);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs on a timer thread when a pending logout or exit did not reach Disconnected within
        /// 10 seconds.
        /// </summary>
        private void OnDisconnectTimeout(object state)
        {
            this.Context.Shutdown();
        }
        #endregion

        #region Event Handlers

        private void OnLogoutRequested(object sender, EventArgs e)
        {
            this.Logout();
        }

        private void OnConnectionStateChanged(object sender, ConnectionStateEventArgs args)
        {
            // The state is always mirrored into ConnectionState; pending actions are checked only
            // on Disconnected.
            this.ConnectionState = args.GetState();
            if (args.GetState() != ConnectionState.Disconnected)
            {
                return;
            }
            if (this.disconnectTimer != null)
            {
                this.disconnectTimer.Dispose();
            }
            PendingAction action = this.pendingAction;
            if (action == PendingAction.Logout)
            {
                // Clearing the action before Logout runs lets the now-disconnected Logout complete
                // instead of deferring again.
                this.pendingAction = PendingAction.None;
                this.Logout();
            }
            else if (action == PendingAction.Exit)
            {
                this.Context.Shutdown();
            }
        }

        private void OnMultihopSettingsChanged(object sender, MultihopSettings multihopSettings)
        {
            this.RaisePropertyChanged(nameof(TootTipText));
        }

        private void OnNoDataReceived(object sender, NoDataReason noDataReason)
        {
            // The assignment is made through the UI dispatcher rather than directly in the event
            // handler.
            UiDispatcher.Current.Invoke<NoDataReason?>(() => this.MainFormVM.NoDataReason = noDataReason);
        }

        /// <summary>
        /// Called by the connect command with no parameter or a ServerNode; any other parameter
        /// type is ignored.
        /// </summary>
        private async void ConnectToServer(object parameter)
        {
            ServerNode node = null;
            if (parameter != null)
            {
                if (!(parameter is ServerNode))
                {
                    return;
                }
                node = (ServerNode)parameter;
            }

            if (node != null)
            {
                // Group and unfinished custom nodes do not connect: they bring the window forward
                // and open Locations in the matching mode.
                if (node is StreamingGroupNode)
                {
                    this.Context.GetWindowService().ShowWindow();
                    this.ShowPage(CalmeDorPages.Locations, Mode.Streaming);
                    return;
                }
                if (node is MultihopGroupNode)
                {
                    this.Context.GetWindowService().ShowWindow();
                    this.ShowPage(CalmeDorPages.Locations, Mode.Multihop);
                    return;
                }
                if (node.IsCustomNetworkInfo && string.IsNullOrEmpty(node.NetworkInfo.Hostname))
                {
                    this.Context.GetWindowService().ShowWindow();
                    this.ShowPage(CalmeDorPages.Locations, Mode.EditCustom);
                    return;
                }
            }

            // With no node, the provider's current network entry is used.
            NetworkInfo networkInfo = node?.NetworkInfo ?? this.Context.GetNetworkInfoProvider().Current;
            await this.MainFormVM.TryConnectToServerAsync(networkInfo, false);
        }

        private async void Disconnect(object parameter)
        {
            await this.MainFormVM.DisconnectAsync(false, true, false, false);
        }

        private void Exit(object parameter)
        {
            // When already disconnected, exit shuts down at once; otherwise the user must confirm,
            // and the exit waits for the disconnect.
            if (this.Context.ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
            {
                this.Context.Shutdown();
                return;
            }

            if (this.Context.GetWindowService().ShowMessageBox(ResourceNames.ConfirmExitWhenConnected_Msg, ResourceNames.ConfirmExitWhenConnected_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this.BeginPendingAction(PendingAction.Exit);
            }
        }

        private void DisableLimitToVpn(object parameter)
        {
            this.SetFirewallEnabled(false);
        }

        /// <summary>
        /// Disabling, now or for 15 minutes, is offered only when firewall toggles are allowed and
        /// the firewall is currently on.
        /// </summary>
        private bool CanDisableLimitToVpn()
        {
            if (!this.CanFirewall)
            {
                return false;
            }
            return this.Context.AppSettings.Settings.Firewall.FirewallEnabled;
        }

        private void EnableLimitToVpn(object parameter)
        {
            this.SetFirewallEnabled(true);
            // Turning the firewall on by hand also stops any pending 15-minute timer, so it does
            // not fire later.
            if (this.timer != null)
            {
                this.timer.Dispose();
            }
            this.timer = null;
        }

        /// <summary>
        /// Enabling is offered only when toggles are allowed and the firewall is currently off.
        /// </summary>
        private bool CanEnableLimitToVpn()
        {
            if (!this.CanFirewall)
            {
                return false;
            }
            return !this.Context.AppSettings.Settings.Firewall.FirewallEnabled;
        }

        private void DisableLimitToVpnForMinutes(object parameter)
        {
            this.SetFirewallEnabled(false);
            // The zero period makes the timer fire once after 15 minutes; the callback runs on a
            // thread-pool thread.
            this.timer = new Timer(OnLimitToVpnTimerElapsed);
            this.timer.Change(TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(0));
        }

        private void OnLimitToVpnTimerElapsed(object state)
        {
            // Turns the firewall back on and releases the timer once the 15 minutes have passed.
            this.SetFirewallEnabled(true);
            this.timer.Dispose();
            this.timer = null;
        }

        private bool CanDisableLimitToVpnForMinutes()
        {
            if (!this.CanFirewall)
            {
                return false;
            }
            return this.Context.AppSettings.Settings.Firewall.FirewallEnabled;
        }

        private void OnServerListChanged(object sender, EventArgs e)
        {
            // A new server list changes the tree and the connect, disconnect and firewall
            // availability, so all are re-raised.
            this.RaisePropertyChanged(nameof(Servers));
            this.RaisePropertyChanged(nameof(CanDisconnect));
            this.RaisePropertyChanged(nameof(CanConnect));
            this.RaisePropertyChanged(nameof(CanFirewall));
            this.CommandDisableLimitToVpn.RaiseCanExecuteChanged();
            this.CommandEnableLimitToVpn.RaiseCanExecuteChanged();
            this.CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
        }

        private void OnTrayIconSettingsChanged(object sender, TrayIconSettings trayIconSettings)
        {
            this.CommandDisableLimitToVpn.RaiseCanExecuteChanged();
            this.CommandEnableLimitToVpn.RaiseCanExecuteChanged();
            this.CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
            // The new settings from the event are passed on directly instead of being read again
            // from app settings.
            this.RefreshAppIcon(trayIconSettings);
            this.RaisePropertyChanged(nameof(TootTipText));
        }

        private void OnFavoritesChanged(object sender, EventArgs e)
        {
            this.RaisePropertyChanged(nameof(Servers));
        }

        private void OnMessageReceived(object sender, MessageEventArgs info)
        {
            ItemFlags item = info.GetItem();
            switch (item.Status)
            {
                // Popups are shown as the SimplePopupMessage page, which SetCurrentPageAsBackPage
                // never pushes, so back navigation skips them; they are marked read as soon as
                // they are shown.
                case MessageStatus.Popup:
                    CommandMessageAction popup = new CommandMessageAction(info, new ActionCommand(OnPopupConfirmed, null), this.Context);
                    this.SetCurrentPageAsBackPage(popup, CalmeDorPages.SimplePopupMessage);
                    IMessageEntry popupEntry = popup;
                    popupEntry.MarkAsRead();
                    this.Context.GetWindowService().ShowWindow();
                    break;
                case MessageStatus.MessageCenter:
                    this.ShowPage(CalmeDorPages.MessageCenter, info.Message.Id);
                    this.Context.GetWindowService().ShowWindow();
                    break;
                case MessageStatus.Banner:
                    // Reference comparison through object; the main page is shown only when
                    // another view model is current, so the banner is visible.
                    if ((object)this.CurrentViewModel != this.MainFormVM)
                    {
                        this.ShowMainPage(false, false);
                    }
                    // The banner gets callbacks for its links and its close button, both bound to
                    // this message.
                    this.MainFormVM.FaMessageVM = new FaMessageVM(item, link => OpenMessageLink(info, link), () => CloseMessageBanner(info));
                    break;
                default:
                    this.logger.Warn("Unsupported message status for item " + item.Id);
                    break;
            }
        }

        private void OnPopupConfirmed(object parameter)
        {
            // Confirming a popup returns to the main page, which also clears the back stack.
            this.ShowMainPage(false, false);
        }

        private void OpenMessageLink(MessageEventArgs info, string link)
        {
            // A link made of just the prefix opens this message in the message center and hides
            // the banner.
            if (link == InternalLinkPrefix)
            {
                this.MainFormVM.FaMessageVM = null;
                this.ShowPage(CalmeDorPages.MessageCenter, info.Message.Id);
                return;
            }

            if (!link.StartsWith(InternalLinkPrefix))
            {
                Logger.OpenUrl(link);
                return;
            }

            CalmeDorPages page = CalmeDorPages.None;
            object parameter = null;
            try
            {
                // Example: #Settings#Support is split into Settings and Support, which opens the
                // Settings page on the Support tab; #Locations#Streaming opens Locations in
                // streaming mode.
                string[] parts = link.Remove(0, 1).Split(new char[] { '#' });
                page = (CalmeDorPages)Enum.Parse(typeof(CalmeDorPages), parts[0], true);
                if (parts.Length > 1)
                {
                    if (page == CalmeDorPages.Locations)
                    {
                        parameter = (Mode)Enum.Parse(typeof(Mode), parts[1], true);
                    }
                    else if (page == CalmeDorPages.Settings)
                    {
                        parameter = (SettingsTab)Enum.Parse(typeof(SettingsTab), parts[1], true);
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("Could not parse message link " + link, ex);
            }

            // The banner is hidden before any in-app navigation.
            this.MainFormVM.FaMessageVM = null;
            this.ShowPage(page, parameter);
        }

        private void CloseMessageBanner(MessageEventArgs info)
        {
            this.MainFormVM.FaMessageVM = null;
            // A banner for an already read message is simply hidden; otherwise the message is
            // marked read and the main form's message list is refreshed.
            if (info.GetItem().IsRead)
            {
                return;
            }
            IMessageEntry entry = new MessageWithContextItem(info, this.Context);
            entry.MarkAsRead();
            this.MainFormVM.RefreshMessages();
        }
        #endregion

        #region Nested Types

        /// <summary>
        /// Tray placeholder that ConnectToServer detects by type to open Locations in streaming
        /// mode rather than connect.
        /// </summary>
        private class StreamingGroupNode : ServerNode
        {
            public StreamingGroupNode()
                : base(new NetworkInfo { DisplayName = ResourceNames.Servers_Streaming.ToString() }, null)
            {
            }
        }

        /// <summary>
        /// Tray placeholder that ConnectToServer detects by type to open Locations in multihop
        /// mode.
        /// </summary>
        private class MultihopGroupNode : ServerNode
        {
            public MultihopGroupNode()
                : base(new NetworkInfo { DisplayName = ResourceNames.NewMultihopVpn_Tab.ToString(), Flag = "multihopLink" }, null)
            {
            }
        }

        private enum PendingAction
        {
            None = 0,
            Logout = 1,
            Exit = 2
        }

        #endregion
    }
}
