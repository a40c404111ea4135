/*
 * Drives the application window: it chooses which page view model is shown, tracks the VPN
 * connection state, and builds the server tree, favorites list, tooltip and icon from the shared
 * application context. Pages change through ShowPage, which keeps the prior page for Refresh and
 * disposes the outgoing view model unless it is the cached MainFormVM. Logout and exit while
 * connected are deferred: ChangeViewState stores a pending state and starts a disconnect, and the
 * nested WindowActions handler finishes the action once the connection reports Disconnected.
 * WindowActions also holds the connect, exit and limit-to-VPN actions, including a one-shot timer
 * that turns the app filter back on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ComLib;
using ConnectionMonitoring;
using ContactSupport;
using Calmedor.Configuration;
using Calmedor.Localization;
using Calmedor.Model;
using Calmedor.Model.Api;
using Resources;

namespace Calmedor.ViewModels
{
	internal class BaseWindowVM : NotifyPropertyChangedBase, IMainContext
	{
		/// <summary>
		/// Value -1 cast to VpnProtocol; Logout writes it to the saved settings to clear the chosen
		/// protocol.
		/// </summary>
		private const VpnProtocol NoProtocol = (VpnProtocol)(-1);

		#region Member Variables
		private readonly ILogger2 _logger;
		private ConnectionState _connectionState;
		private ViewModelBase _currentViewModel;
		private bool _isVisible;
		private Uri _iconSource;
		private ViewState _viewState;
		private MainFormVM _mainFormVM;
		private WindowPage _currentPage;
		private WindowPage _previousPage;
		/// <summary>
		/// Filled by the Favorites getter and read by CanShowFavorites for its count.
		/// </summary>
		private ICollection<NetworkInfoVM> _favorites;
		/// <summary>
		/// One-shot timer that turns the app filter back on after a timed disable; null when no
		/// timed disable is pending.
		/// </summary>
		private Timer _limitToVpnTimer;
		private readonly ViewModelBase _contextViewModel;
		private readonly ICommand _connectCommand;
		private readonly ICommand _disconnectCommand;
		private readonly ICommand _exitCommand;
		private readonly RelayCommand _disableLimitToVpnCommand;
		private readonly RelayCommand _enableLimitToVpnCommand;
		private readonly RelayCommand _disableLimitToVpnForMinutesCommand;
		private readonly ITrayIcon _windowHost;
		/// <summary>
		/// Guards SubscribeConnection so the connection-failure handler is attached at most once.
		/// </summary>
		private bool _connectionFailureSubscribed;
		#endregion

		public ViewModelBase GetContext()
		{
			return _contextViewModel;
		}

		#region Properties
		/// <summary>
		/// Builds a new set of view models on each read, so callers get fresh objects rather than a
		/// shared tree.
		/// </summary>
		public IEnumerable<NetworkInfoVM> Servers => GetNetworkInfos(Context.Networks.Servers);
		public IEnumerable<NetworkInfoVM> Favorites
		{
			get
			{
				// The list is kept in the field so CanShowFavorites can count it without walking
				// the tree again.
				_favorites = new List<NetworkInfoVM>(GetFavorites(Context.Networks.Servers));
				return _favorites;
			}
		}

		/// <summary>
		/// Lazy depth-first walk. A node with children gets, as its first child, a copy of itself
		/// without children, so the group can also be picked as a single entry; its real children
		/// follow with the node as parent. Because the method yields, a node's Children are filled
		/// only after enumeration moves past it.
		/// </summary>
		private static IEnumerable<NetworkInfoVM> GetNetworkInfos(IEnumerable<NetworkInfo> networkInfos, NetworkInfoVM parent = null)
		{
			foreach (var networkInfo in networkInfos)
			{
				var item = new NetworkInfoVM(networkInfo, parent);
				yield return item;

				if (!networkInfo.HasChildren)
					continue;

				// Only these fields and the tags are copied; the copy has no children, so it is a
				// leaf under its own group.
				var groupEntry = new NetworkInfo();
				groupEntry.CanUse = networkInfo.CanUse;
				groupEntry.DisplayName = networkInfo.DisplayName;
				groupEntry.Flag = networkInfo.Flag;
				groupEntry.HostName = networkInfo.HostName;
				groupEntry.Id = networkInfo.Id;

				foreach (var tag in networkInfo.Tags)
				{
					groupEntry.Tags.Add(tag);
				}

				item.Children.Add(new NetworkInfoVM(groupEntry, item));
				item.Children.AddRange(GetNetworkInfos(networkInfo.Children, item));
			}
		}

		/// <summary>
		/// Flattens the tree depth-first and returns every node marked favorite at any depth, each
		/// with no parent; a favorite group is listed and its favorite children follow it.
		/// </summary>
		private static IEnumerable<NetworkInfoVM> GetFavorites(IEnumerable<NetworkInfo> networkInfos)
		{
			foreach (var networkInfo in networkInfos)
			{
				if (networkInfo.IsFavorite)
					yield return new NetworkInfoVM(networkInfo, null);

				if (!networkInfo.HasChildren)
					continue;

				foreach (var child in GetFavorites(networkInfo.Children))
				{
					yield return child;
				}
			}
		}

		public ViewModelBase CurrentViewModel
		{
			get => _currentViewModel;
			private set
			{
				// Stops a repeated assignment from disposing the view model that stays on screen.
				if (Equals(value, _currentViewModel))
					return;

				// MainFormVM is cached in _mainFormVM and reused across page changes, so it is
				// only disposed in Logout.
				if (!(_currentViewModel is MainFormVM) && _currentViewModel is IDisposable disposable)
				{
					disposable.Dispose();
				}

				_currentViewModel = value;
				NotifyPropertyChanged(GetString(15184));
				NotifyPropertyChanged(GetString(15220));
			}
		}

		public ConnectionState ConnectionState
		{
			get => _connectionState;
			private set
			{
				// SetProperty returns false when the value is unchanged, which skips all the
				// notifications and the icon update below.
				if (!SetProperty(ref _connectionState, value, GetString(15246), null))
					return;

				NotifyPropertyChanged(GetString(15280));
				NotifyPropertyChanged(GetString(15304));
				NotifyPropertyChanged(GetString(15334));
				NotifyPropertyChanged(GetString(15370));
				CommandDisableLimitToVpn.RaiseCanExecuteChanged();
				CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
				CommandEnableLimitToVpn.RaiseCanExecuteChanged();
				NotifyPropertyChanged(GetString(15396));

				UpdateIconSource(null);
			}
		}

		public Uri IconSource
		{
			get => _iconSource;
			private set
			{
				_iconSource = value;
				NotifyPropertyChanged(nameof(IconSource));
			}
		}

		/// <summary>
		/// The 15 matches the 15-minute delay set in DisableLimitToVpnForMinutes.
		/// </summary>
		public string DisableLimitForMinutesText => string.Format(ResourceNames.UI_Tray_DisableLimitToVpnForMinutes.ToString(), 15);

		public string TootTipText
		{
			get
			{
				// The logged-out text wins over any connection state.
				if (Context.GetAccount().AccountType == AccountType.None)
				{
					return ResourceNames.ToolTip_NotLoggedIn.ToString();
				}

				var connectionState = ConnectionState;

				switch (connectionState)
				{
					case ConnectionState.Disconnected:
						{
							var rules = Context.AppSettings.Settings.AppFilterRules;
							// The firewall variant is used when either filter rule is on.
							if (!rules.IsEnabled && !rules.LimitAppsToVpn)
							{
								return string.Format(ResourceNames.ToolTip_Disconnected.ToString(), MainFormVM.Country, MainFormVM.IPAddress);
							}

							return string.Format(ResourceNames.ToolTip_Disconnected_Firewall.ToString(), MainFormVM.Country, MainFormVM.IPAddress);
						}

					case ConnectionState.Connected:
						return string.Format(ResourceNames.ToolTip_Connected.ToString(), MainFormVM.Country, MainFormVM.IPAddress);

					case ConnectionState.Connecting:
						return string.Format(ResourceNames.ToolTip_Connecting.ToString(), MainFormVM.SelectedServerDisplayName);

					case ConnectionState.Disconnecting:
						return string.Format(ResourceNames.ToolTip_Disconnecting.ToString(), MainFormVM.SelectedServerDisplayName);
				}

				// Reached for any state not listed above.
				return null;
			}
		}

		/// <summary>
		/// True only while not Disconnected and at least one server is known.
		/// </summary>
		public bool CanDisconnect
		{
			get
			{
				if (ConnectionState != ConnectionState.Disconnected)
					return Context.Networks.Servers.Any();

				return false;
			}
		}

		public bool CanConnect => Context.Networks.Servers.Any();

		/// <summary>
		/// Reads the cached list, so its answer reflects the last read of Favorites.
		/// </summary>
		public bool CanShowFavorites
		{
			get
			{
				if (CanConnect)
				{
					return _favorites.Count > 0;
				}

				return false;
			}
		}

		/// <summary>
		/// True on the main form and on any page view model except ProtocolViewModel.
		/// </summary>
		public bool CanSettings
		{
			get
			{
				if (CurrentViewModel is MainFormVM)
					return true;

				if (CurrentViewModel is PageViewModel)
					return !(CurrentViewModel is ProtocolViewModel);

				return false;
			}
		}

		/// <summary>
		/// Requires servers; then true when Disconnected or Connected and false while Connecting or
		/// Disconnecting.
		/// </summary>
		public bool CanFirewall
		{
			get
			{
				if (!CanConnect)
					return false;

				if (ConnectionState != ConnectionState.Disconnected)
				{
					return ConnectionState == ConnectionState.Connected;
				}

				return true;
			}
		}
		/// <summary>
		/// Created and subscribed on first read; Logout unsubscribes, disposes and clears it, so
		/// the next read builds a new one.
		/// </summary>
		public MainFormVM MainFormVM
		{
			get
			{
				if (_mainFormVM == null)
				{
					_mainFormVM = new MainFormVM(this);
					_mainFormVM.PropertyChanged += OnMainFormVMPropertyChanged;
				}

				return _mainFormVM;
			}
		}
		#endregion
		/// <summary>
		/// Forwards one MainFormVM property change as a change of one of this class's own
		/// properties.
		/// </summary>
		private void OnMainFormVMPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == GetString(15446))
			{
				NotifyPropertyChanged(GetString(15396));
			}
		}

		/// <summary>
		/// Passing null reads the current service settings; OnServiceInterfaceSettingsChanged
		/// passes the new settings directly.
		/// </summary>
		public void UpdateIconSource(ServiceInterfaceSettings e = null)
		{
			if (e == null)
				e = Context.AppSettings.Settings.GetServiceInterfaceSettings();

			var connectionState = ConnectionState;
			// Disconnecting shares the Connecting icon.
			if (connectionState == ConnectionState.Disconnecting)
				connectionState = ConnectionState.Connecting;

			string iconName;
			// A disconnected state with an active filter rule gets its own icon name without the
			// state name in it.
			if (connectionState == ConnectionState.Disconnected && (e.AppFilterRules.IsEnabled || e.AppFilterRules.LimitAppsToVpn))
			{
				iconName = GetString(15468) + (e.UseColoredIcons ? GetString(15524) : "") + GetString(15544);
			}
			else
			{
				// Otherwise the enum name goes into the icon name, so with colored icons on,
				// Connected gives prefix + "Connected" + colored part + ending.
				iconName = GetString(15556) + connectionState.ToString() + (e.UseColoredIcons ? GetString(15524) : "") + GetString(15544);
			}

			IconSource = new Uri(GetString(15570) + iconName);
		}

		public ICommand CommandConnect => _connectCommand;
		public ICommand CommandDisconnect => _disconnectCommand;
		public ICommand CommandExit => _exitCommand;
		public RelayCommand CommandDisableLimitToVpn => _disableLimitToVpnCommand;
		public RelayCommand CommandEnableLimitToVpn => _enableLimitToVpnCommand;
		public RelayCommand CommandDisableLimitToVpnForMinutes => _disableLimitToVpnForMinutesCommand;

		#region Public Methods

		/// <summary>
		/// The show count grows only on a change to visible while logged in; setting true twice
		/// counts once.
		/// </summary>
		public bool IsVisible
		{
			get => _isVisible;
			set
			{
				if (value == _isVisible)
					return;

				_isVisible = value;
				if (_isVisible)
				{
					if (Context.AppSettings.IsLoggedIn())
					{
						IncrementShowCount();
					}
				}
			}
		}

		public ITrayIcon GetWindowHost()
		{
			return _windowHost;
		}

		/// <summary>
		/// Shows Welcome or Login, depending on the ShowWelcome setting.
		/// </summary>
		public void RefreshFirewallMode()
		{
			SetFirewallState(Context.AppSettings.Settings.ShowWelcome ? WindowPage.Welcome : WindowPage.Login);
		}

		public void SubmitCrashReport(string errorDetails)
		{
			var settingsViewModel = new ProtocolViewModel(this);
			settingsViewModel.SelectedTab = SettingsTab.ContactSupport;

			var contactSupport = settingsViewModel.ContactSupportVM;
			contactSupport.TicketType = SupportTicketType.Crash;
			contactSupport.CanChangeTicketType = false;
			contactSupport.SetErrorDetails(errorDetails);
			contactSupport.Message = ResourceNames.ContactSupport_UnexpectedErrorMsg.ToString();

			ShowPage(settingsViewModel, WindowPage.Settings);
		}

		/// <summary>
		/// Called again by OnConnectionChanged once a deferred logout's disconnect completes.
		/// </summary>
		public void Logout()
		{
			_logger.Debug(string.Format(GetString(15640), Context.ConnectManager.GetConnectionState()));

			// While connected, logout is deferred: the main form shows a notice and a disconnect
			// starts.
			if (Context.ConnectManager.GetConnectionState() != ConnectionState.Disconnected)
			{
				ChangeViewState(ViewState.LogoutPending);
				return;
			}

			// The remaining steps drop the main form, session and stored account data, save, and
			// return to Welcome or Login.
			Context.GetConnectionMonitor().Reconnect();
			_mainFormVM.PropertyChanged -= OnMainFormVMPropertyChanged;
			_mainFormVM.Dispose();
			_mainFormVM = null;
			Context.GetResourceLoader().Logout();
			Context.ClearSession();
			Context.AppSettings.Settings.ShownNotifications.Clear();
			Context.AppSettings.Settings.Token = "";
			Context.AppSettings.Settings.Username = "";
			Context.AppSettings.Settings.Account = new AccountInfo();
			Context.AppSettings.Settings.LastNetwork = null;
			Context.AppSettings.Settings.ConnectAfterStart = false;
			Context.AppSettings.Settings.Protocol = NoProtocol;
			Context.AppSettings.Save();
			RefreshFirewallMode();
		}

		/// <summary>
		/// Builds a fresh view model for the page and shows it; the Welcome page also adds one to
		/// the saved show count.
		/// </summary>
		public void SetFirewallState(WindowPage page)
		{
			_logger.Debug(string.Format(GetString(15694), page));

			ViewModelBase viewModel;
			switch (page)
			{
				case WindowPage.Login:
					viewModel = new LoginVM(this);
					break;
				case WindowPage.Welcome:
					viewModel = new WelcomeVM(this);
					IncrementShowCount();
					break;
				// The main form is shown through SubscribeConnection instead.
				case WindowPage.MainForm:
					throw new ArgumentOutOfRangeException(GetString(15740), GetString(15752));
				case WindowPage.Search:
					viewModel = new SearchViewModel(this);
					break;
				case WindowPage.NetworkFilter:
					viewModel = new NetworkFilterVM(this);
					break;
				case WindowPage.Settings:
					viewModel = new ProtocolViewModel(this);
					break;
				case WindowPage.DownloadingCa:
					viewModel = new DownloadingCaVM(this);
					break;
				case WindowPage.Update:
					viewModel = new UpdateVM(this);
					break;
				default:
					throw new ArgumentOutOfRangeException(GetString(15740), GetString(15822));
			}

			ShowPage(viewModel, page);
		}

		/// <summary>
		/// Shows the page recorded before the current one; for Login then Settings it builds a new
		/// Login, after which the previous page becomes Settings.
		/// </summary>
		public void Refresh()
		{
			// No earlier page was recorded, so nothing is shown.
			if (_previousPage == WindowPage.None)
			{
				_logger.Debug(GetString(15868));
				return;
			}

			if (_previousPage == WindowPage.MainForm)
			{
				SubscribeConnection(false, false);
				return;
			}

			SetFirewallState(_previousPage);
		}

		/// <summary>
		/// Shows the main form, optionally disconnects through the connection monitor with the
		/// given force flag, and on the first call attaches the connection-failure handler.
		/// </summary>
		public void SubscribeConnection(bool disconnect, bool force)
		{
			_logger.Debug(string.Format(GetString(15946), disconnect, force));
			ShowPage(MainFormVM, WindowPage.MainForm);

			if (disconnect)
			{
				Context.GetConnectionMonitor().Disconnect(force);
			}

			// Later calls only show the page and disconnect.
			if (_connectionFailureSubscribed)
				return;

			_connectionFailureSubscribed = true;
			bool isShowingDialog = false;

			// The captured flag lets one failure dialog be open at a time; failures raised while
			// it is open are dropped.
			Context.ServiceInterface.Connection.Failed += (sender, args) =>
			{
				if (isShowingDialog)
					return;

				isShowingDialog = true;
				// The dialog runs on a pool thread, and the flag is cleared when the dialog call
				// returns.
				Task.Run(() =>
				{
					GetWindowHost().ShowHostWindowDialog(CreateSupportMenuItem);
					isShowingDialog = false;
				});
			};
		}

		#endregion
		#region Helper Methods
		/// <summary>
		/// Resolves a numeric id through ResourceLookup; used for property names, log messages and
		/// icon paths in this class.
		/// </summary>
		internal static string GetString(int id)
		{
			return ResourceLookup.Get(id);
		}

		/// <summary>
		/// Turns the app filter on or off, saves and applies the settings, then refreshes command
		/// states, the icon and a bound property.
		/// </summary>
		private void SetLimitToVpn(bool enabled)
		{
			Context.AppSettings.Settings.AppFilterRules.IsEnabled = enabled;
			// LimitAppsToVpn is forced off on both enable and disable.
			Context.AppSettings.Settings.AppFilterRules.LimitAppsToVpn = false;
			Context.AppSettings.Save();
			Context.ApplyServiceInterfaceSettings();
			CommandDisableLimitToVpn.RaiseCanExecuteChanged();
			CommandEnableLimitToVpn.RaiseCanExecuteChanged();
			CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
			UpdateIconSource(null);
			NotifyPropertyChanged(GetString(15396));
		}

		private void ShowContactSupport()
		{
			var settingsViewModel = new ProtocolViewModel(this);
			settingsViewModel.SelectedTab = SettingsTab.ContactSupport;
			ShowPage(settingsViewModel, WindowPage.Settings);
		}

		/// <summary>
		/// Order matters: the current page moves to _previousPage before it is replaced, which
		/// Refresh depends on.
		/// </summary>
		private void ShowPage(ViewModelBase viewModel, WindowPage page)
		{
			_previousPage = _currentPage;
			_currentPage = page;
			CurrentViewModel = viewModel;
		}

		/// <summary>
		/// Shows the main form first so the pending notice is visible, then sets the state before
		/// disconnecting.
		/// </summary>
		private void ChangeViewState(ViewState state)
		{
			SubscribeConnection(false, false);

			if (state == ViewState.LogoutPending)
			{
				MainFormVM.CurrentNotification = new LogoutNotification(Context);
			}
			else if (state == ViewState.ExitPending)
			{
				MainFormVM.CurrentNotification = new ExitNotification(Context);
			}

			// Set before Disconnect so a Disconnected report during or after the call already sees
			// the pending state.
			_viewState = state;
			Context.ConnectManager.Disconnect(false);
		}

		/// <summary>
		/// Saves right away, so each increment is stored.
		/// </summary>
		private void IncrementShowCount()
		{
			var settings = Context.AppSettings.Settings;
			settings.ShowCount = settings.ShowCount + 1;
			Context.AppSettings.Save();
		}

		/// <summary>
		/// Passed as a factory to the failure dialog, so each dialog gets a new support menu item.
		/// </summary>
		private MenuItemBase CreateSupportMenuItem()
		{
			var menuItem = new SupportMenuItem(Context);
			menuItem.SetContentFactory(() => new ContactSupportControl());
			return menuItem;
		}
		#endregion

		/// <summary>
		/// Holds the handlers and actions that need the owner's private state; Owner and Context
		/// must be set before any handler runs.
		/// </summary>
		private sealed class WindowActions
		{
			public BaseWindowVM Owner;
			public IAppConfig Context;

			/// <summary>
			/// Copies the new state to the owner, and on Disconnected finishes a pending logout or
			/// exit.
			/// </summary>
			internal void OnConnectionChanged(object sender, ConnectionChangedEventArgs e)
			{
				Owner.ConnectionState = e.GetConnectionState();

				if (e.GetConnectionState() != ConnectionState.Disconnected)
					return;

				var viewState = Owner._viewState;
				if (viewState == ViewState.LogoutPending)
				{
					// Reset before calling Logout so a later Disconnected report does not log out
					// again.
					Owner._viewState = ViewState.None;
					Owner.Logout();
				}
				else if (viewState == ViewState.ExitPending)
				{
					Context.Exit();
				}
			}

			/// <summary>
			/// Waits 250 ms on a pool thread, then shows the blocked-network window on the
			/// dispatcher, blocking that pool thread until it runs.
			/// </summary>
			internal void OnNetworkBlocked(object sender, EventArgs e)
			{
				Task.Run(() =>
				{
					Thread.Sleep(250);
					DispatcherProvider.Current.Invoke(() => Owner.GetWindowHost().ShowNetworkBlockedWindow());
				});
			}

			internal void OnContactSupportRequested(object sender, EventArgs e)
			{
				// Queued on the dispatcher without waiting for it to run.
				DispatcherProvider.Current.BeginInvoke(Owner.ShowContactSupport);
			}

			internal void OnDisconnectRequested(object sender, EventArgs e)
			{
				Owner.SubscribeConnection(true, true);
			}

			internal void OnLocationChanged(object sender, EventArgs e)
			{
				Owner.NotifyPropertyChanged(GetString(15396));
				Owner.NotifyPropertyChanged(GetString(43996));
			}

			internal void OnAccountChanged(object sender, ContactMessage e)
			{
				Owner.NotifyPropertyChanged(GetString(15396));
			}

			internal void OnNoData(object sender, NoDataReason reason)
			{
				Owner.MainFormVM.NoDataReason = reason;
			}

			internal async void Connect(object parameter)
			{
				// Any non-null parameter that is not a NetworkInfoVM is ignored; null connects to
				// the current network.
				if (parameter != null && !(parameter is NetworkInfoVM))
					return;

				var network = ((NetworkInfoVM)parameter)?.NetworkInfo ?? Context.Networks.Current;
				await Owner.MainFormVM.ConnectAsync(network, false);
			}

			internal async void Disconnect(object parameter)
			{
				await Owner.MainFormVM.DisconnectAsync(false, true);
			}

			/// <summary>
			/// Exits at once when disconnected; otherwise asks, and on Yes the exit waits for the
			/// disconnect to finish.
			/// </summary>
			internal void Exit(object parameter)
			{
				if (Context.ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
				{
					Context.Exit();
					return;
				}

				if (MessageDialog.Show(Owner.GetWindowHost().ShowWindow(), ResourceNames.ConfirmExitWhenConnected_Msg, ResourceNames.ConfirmExitWhenConnected_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					Owner.ChangeViewState(ViewState.ExitPending);
				}
			}

			internal void DisableLimitToVpn(object parameter)
			{
				Owner.SetLimitToVpn(false);
			}

			/// <summary>
			/// Disable is offered only when the filter is on; the enable check is the reverse, and
			/// both need CanFirewall.
			/// </summary>
			internal bool CanDisableLimitToVpn()
			{
				return Owner.CanFirewall && Owner.Context.AppSettings.Settings.AppFilterRules.IsEnabled;
			}

			/// <summary>
			/// Clearing the timer cancels any pending timed re-enable, since the timeout returns
			/// early when the field is null.
			/// </summary>
			internal void EnableLimitToVpn(object parameter)
			{
				Owner.SetLimitToVpn(true);

				var timer = Owner._limitToVpnTimer;
				if (timer != null)
				{
					timer.Dispose();
				}

				Owner._limitToVpnTimer = null;
			}

			internal bool CanEnableLimitToVpn()
			{
				return Owner.CanFirewall && !Owner.Context.AppSettings.Settings.AppFilterRules.IsEnabled;
			}

			internal void DisableLimitToVpnForMinutes(object parameter)
			{
				Owner.SetLimitToVpn(false);
				Owner._limitToVpnTimer = new Timer(OnDisableLimitForMinutesTimeout);
				// Fires once after 15 minutes; a zero period means it does not repeat.
				Owner._limitToVpnTimer.Change(TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(0));
			}

			/// <summary>
			/// Runs on a timer thread and does its work on the dispatcher, so the field check and
			/// settings change happen on the UI thread.
			/// </summary>
			internal void OnDisableLimitForMinutesTimeout(object state)
			{
				DispatcherProvider.Current.Invoke(() =>
				{
					var timer = Owner._limitToVpnTimer;
					if (timer == null)
						return;

					Owner.SetLimitToVpn(true);
					timer.Dispose();
					Owner._limitToVpnTimer = null;
				});
			}

			internal bool CanDisableLimitToVpnForMinutes()
			{
				return Owner.CanFirewall && Owner.Context.AppSettings.Settings.AppFilterRules.IsEnabled;
			}

			internal void OnSettingsChanged(object sender, EventArgs e)
			{
				Owner.NotifyPropertyChanged(GetString(20358));
				Owner.NotifyPropertyChanged(GetString(44052));
				Owner.NotifyPropertyChanged(GetString(15280));
				Owner.NotifyPropertyChanged(GetString(15304));
				Owner.NotifyPropertyChanged(GetString(15334));
				Owner.NotifyPropertyChanged(GetString(15370));
				Owner.CommandDisableLimitToVpn.RaiseCanExecuteChanged();
				Owner.CommandEnableLimitToVpn.RaiseCanExecuteChanged();
				Owner.CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
			}

			internal void OnServiceInterfaceSettingsChanged(object sender, ServiceInterfaceSettings settings)
			{
				Owner.CommandDisableLimitToVpn.RaiseCanExecuteChanged();
				Owner.CommandEnableLimitToVpn.RaiseCanExecuteChanged();
				Owner.CommandDisableLimitToVpnForMinutes.RaiseCanExecuteChanged();
				Owner.UpdateIconSource(settings);
				Owner.NotifyPropertyChanged(GetString(15396));
			}

			internal void OnFavoritesChanged(object sender, EventArgs e)
			{
				Owner.NotifyPropertyChanged(GetString(44052));
				Owner.NotifyPropertyChanged(GetString(15334));
			}
		}

		/// <summary>
		/// Action waiting for the connection to reach Disconnected; None when nothing is pending.
		/// </summary>
		private enum ViewState
		{
			None,
			LogoutPending,
			ExitPending,
		}
	}
}
