/*
 * Backs the main window. It turns events from the connection manager, settings, network tracker,
 * IP fetcher, SoftEther updater and message center into bindable properties and change
 * notifications. The constructor attaches every event handler, and Dispose detaches the same set.
 * Connect requests go from OnConnectDisconnect or TryConnectToServerAsync into
 * ConnectInternalAsync. The state changes that follow come back through
 * OnConnectManagerOnConnectionStateChanged, which sets ConnectionState, runs the elapsed-time
 * stopwatch, finishes pending server switches and schedules public-IP refreshes. Notices for
 * missing data, settings changes and reconnect prompts all pass through CurrentNotificationVM,
 * which disposes the notice it replaces.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using App.Busy;
using App.Commands;
using App.ConnectionEvents;
using App.ConnectionStatus;
using App.Dialogs;
using App.Dispatch;
using App.Feedback;
using App.Logging.Entries;
using App.Messaging;
using App.Navigation;
using App.Navigation.Context;
using App.Pricing;
using App.Progress;
using App.Servers;
using App.Shell;
using App.Support;
using App.UiDispatch;
using App.Upgrades;
using App.VpnClient;
using AppConfiguration;
using ConnectionNotices;
using Calmedor.ComLib;
using Calmedor.Common.Localization;
using Calmedor.Common.Logging;
using Calmedor.Localization;
using Calmedor.Core.Backend.Api;
using IpTracking;
using Networks;
using ResourceLoader;
using ResourceLoading;
using TimedNotices;
using ViewModels;
using r0EPCfCJbTLFiNNnXfa;
using Calmedor.GUI.Core;
using NoticeEvents;

namespace CalmeDor.MainWindow
{
	internal abstract class MainViewModel : BaseWindowViewModel
	{
		/// <summary>
		/// Holds the titles of notices that closed without the warning flag. AddNotification checks
		/// an incoming message string against this set, and a match skips the notice.
		/// </summary>
		private readonly HashSet<string> shownNotifications;
		/// <summary>
		/// Makes OnDataAvailable run its startup work only on the first NoDataReason.None.
		/// </summary>
		private bool initialDataHandled;
		private ConnectionState connectionState;
		private bool fastActive;
		private bool updatingIP;
		private string ipAddress;
		private Uri countryFlag;
		protected readonly ILogger logger;
		private string country;
		/// <summary>
		/// Set when a server switch has to disconnect first. The Disconnected branch of the state
		/// handler reads it, clears it and starts the pending connect.
		/// </summary>
		private bool reconnectAfterDisconnect;
		/// <summary>
		/// The changeCurrent value saved for that pending connect after the disconnect.
		/// </summary>
		private bool reconnectChangeCurrent;
		/// <summary>
		/// Ticks once a second while connected so the bound elapsed-time property is re-read. It is
		/// started and stopped together with connectionStopwatch.
		/// </summary>
		private readonly DispatcherTimer connectionTimer;
		private Calmedor.Core.NoDataReason? noDataReason;
		private IDialogViewModel currentNotificationVM;
		protected readonly Stopwatch connectionStopwatch;
		/// <summary>
		/// Starts false, so the connect button stays disabled until OnDataAvailable or a
		/// ConnectionState change sets it. OnConnectDisconnect clears it before each request.
		/// </summary>
		private bool canConnectDisconnect;
		private bool isInstallingSoftEtherVpnDriver;
		private NetworkInfo selectedNetworkInfo;
		private bool showRateConnection;
		/// <summary>
		/// Counts disconnects. It goes back to 0 on the fifth, so the byte never gets past 5.
		/// </summary>
		private byte disconnectCount;
		/// <summary>
		/// True only if the last state before the current Disconnected was Connected. Each
		/// Disconnected event clears it, so the rate prompt is offered only after a session that
		/// really connected.
		/// </summary>
		private bool wasConnected;
		private IAlertMessage faMessage;
		private readonly ICommand commandRateShowFeedback;
		private readonly ICommand commandRateShowReview;
		private readonly NoticeFactory notificationFactory;
		private readonly IProgressIndicator trafficIndicatorVM;
		private readonly INavigationCommands navigationVM;
		private readonly ICommand commandConnectDisconnect;
		private readonly ICommand commandBecomePro;

		/// <summary>
		/// Every subscription made here has a matching removal in Dispose. updatingIP starts true,
		/// so ShowIP stays false until the first IP result arrives.
		/// </summary>
		protected MainViewModel(INavigationService navigationService) : base(navigationService)
		{
			this.shownNotifications = new HashSet<string>();
			this.updatingIP = true;
			this.logger = LoggerFactory.Get(StringResources.GetString(11020));
			this.connectionTimer = new DispatcherTimer();
			this.connectionStopwatch = new Stopwatch();
			this.Context.ConnectManager.ConnectionStateChanged += new EventHandler<ConnectionStateEventArgs>(this.OnConnectManagerOnConnectionStateChanged);
			this.Context.ConnectManager.AddReconnectStateHandler(new EventHandler<bool>(this.OnReconnectStateChanged));
			this.Context.AppSettings.Settings.AddUserInfoChanged(new EventHandler<ServerDetails>(this.OnUserConfigurationChanged));
			this.Context.GetNetworkTracker().AddCurrentNetworkChanged(new EventHandler<NetworkInfo>(this.OnCurrentNetworkChanged));
			this.Context.AppSettings.Settings.AddVpnTypeChanged(new EventHandler(this.OnVpnTypeChanged));
			this.Context.AppSettings.Settings.AddRequireNewConnection(new EventHandler(this.OnSettingsRequireNewConnection));
			this.Context.SoftEtherVpnUpdater.AddIsBusyChangedHandler(new EventHandler<bool>(this.OnSoftEtherInstallingChanged));
			this.Context.IPFetcher.AddStatusChanged(new EventHandler<IpInfo>(this.OnIpInfoChanged));
			this.Context.AccountDataLoader.ConnectionInfoChanged += this.OnConnectionInfoChanged;
			this.Context.MessageCenter.AddMessageAddedHandler(new EventHandler<ExpiringMessage>(this.OnMessageAdded));
			((INotifyCollectionChanged)this.Context.MessageCenter.Messages).CollectionChanged += new NotifyCollectionChangedEventHandler(this.OnMessagesCollectionChanged);
			this.trafficIndicatorVM = new Calmedor.ViewModels.TrafficIndicatorVM();
			this.connectionTimer.Interval = TimeSpan.FromSeconds(1.0);
			this.connectionTimer.Tick += new EventHandler(this.OnConnectionTimerTick);
			this.commandBecomePro = new RelayCommand(new Action<object>(this.OnBecomePro), null);
			this.commandConnectDisconnect = new RelayCommand(new Action<object>(this.OnConnectDisconnect), null);
			this.navigationVM = new Calmedor.ViewModels.NavigationVM(navigationService);
			this.notificationFactory = new NoticeFactory(navigationService);
			// The two rate commands are enabled only while their URL in the server details is a
			// non-empty string.
			this.commandRateShowFeedback = new RelayCommand(new Action<object>(this.OnRateShowFeedback), new Func<bool>(this.CanRateShowFeedback));
			this.commandRateShowReview = new RelayCommand(new Action<object>(this.OnRateShowReview), new Func<bool>(this.CanRateShowReview));
		}

		public bool HasFaMessage => FaMessageVM != null;

		public IAlertMessage FaMessageVM
		{
			get => this.faMessage;
			// No equality check: assigning any value, even the same one, raises both this property
			// and HasFaMessage.
			set
			{
				this.faMessage = value;
				this.RaisePropertyChanged();
				this.RaisePropertyChanged(nameof(HasFaMessage));
			}
		}

		#region Commands

		public ICommand CommandRateShowFeedback => this.commandRateShowFeedback;

		public ICommand CommandRateShowReview => this.commandRateShowReview;

		public ICommand CommandConnectDisconnect => this.commandConnectDisconnect;

		public ICommand CommandBecomePro => this.commandBecomePro;

		#endregion

		public bool ShowRateConnection
		{
			get
			{
				return this.showRateConnection;
			}
			set
			{
				this.SetProperty<bool>(ref this.showRateConnection, value, "ShowRateConnection", null);
			}
		}

		public NoticeFactory NotificationFactory()
		{
			return this.notificationFactory;
		}

		/// <summary>
		/// Recounts the whole message collection on each read through UnreadMessagesCount, so
		/// RefreshMessages must be raised for bound views to update.
		/// </summary>
		public bool HasUnreadMessages => this.UnreadMessagesCount > 0;

		public int UnreadMessagesCount
		{
			get
			{
				return (from m in this.Context.MessageCenter.Messages
				where !m.Message.IsRead
				select m).Count<ExpiringMessage>();
			}
		}

		#region Properties

		public IProgressIndicator TrafficIndicatorVM => this.trafficIndicatorVM;

		public INavigationCommands NavigationVM => this.navigationVM;

		#endregion

		/// <summary>
		/// A saved selection is dropped once the tracker no longer contains it. The method then
		/// falls back to the tracker's Current network, which may be null.
		/// </summary>
		protected NetworkInfo ResolveSelectedServer()
		{
			if (this.selectedNetworkInfo != null && !this.Context.GetNetworkTracker().ContainsNetwork(this.selectedNetworkInfo))
			{
				this.selectedNetworkInfo = null;
			}
			if (this.selectedNetworkInfo != null)
			{
				return this.selectedNetworkInfo;
			}
			return this.Context.GetNetworkTracker().Current;
		}

		public string SelectedServerDisplayName
		{
			get
			{
				NetworkInfo networkInfo = this.ResolveSelectedServer();
				if (networkInfo != null)
				{
					return networkInfo.DisplayName;
				}
				// With no resolved server, this falls back to the saved display name. The
				// tracker's name provider is used only when there is no saved name and SelectedServerId
				// is -1.
				string text = this.Context.AppSettings.Settings.SelectedServerDisplayName;
				if (text == null && this.Context.AppSettings.Settings.SelectedServerId == -1)
				{
					text = this.Context.GetNetworkTracker().GetNetworkNameProvider().Invoke();
				}
				return text;
			}
		}

		public string SelectedServerTooltip
		{
			get
			{
				NetworkInfo networkInfo = this.ResolveSelectedServer();
				// Only multihop servers get a tooltip, made from the entry name, a resource
				// separator and the exit name. For any other server the empty string makes
				// ShowSelectedServerTooltip false.
				if (networkInfo == null || !networkInfo.IsMultihop)
				{
					return string.Empty;
				}
				return string.Concat(networkInfo.Entry.DisplayName, StringResources.GetString(11138), networkInfo.Exit.DisplayName);
			}
		}

		public bool ShowSelectedServerTooltip => !string.IsNullOrEmpty(this.SelectedServerTooltip);

		public Uri SelectedServerFlag
		{
			get
			{
				NetworkInfo networkInfo = this.ResolveSelectedServer();
				return ResourceLoaders.ResourceLoader.GetUri((networkInfo != null) ? networkInfo.Flag : null);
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
				// An unchanged state returns early, so nothing is raised and the connect button is
				// not re-enabled by a repeated state.
				if (value == this.connectionState)
				{
					return;
				}
				this.connectionState = value;
				this.RaisePropertyChanged(StringResources.GetString(4892));
				this.RaisePropertyChanged(StringResources.GetString(11148));
				this.RaisePropertyChanged(StringResources.GetString(11190));
				this.RaisePropertyChanged(StringResources.GetString(6710));
				this.RaisePropertyChanged("IsInstallingSoftEtherVpnDriver");
				this.RaisePropertyChanged(StringResources.GetString(11286));
				this.RaisePropertyChanged(StringResources.GetString(11312));
				// Any real state change enables the button again. CanConnectDisconnect still
				// reports false while the state is Disconnecting.
				this.SetCanConnectDisconnect(true);
			}
		}

		public bool IsConnected => this.ConnectionState == ConnectionState.Connected;

		public bool IsDisconnected => this.ConnectionState == ConnectionState.Disconnected;

		public bool FastActive
		{
			get
			{
				return this.fastActive;
			}
			private set
			{
				this.fastActive = value;
				this.RaisePropertyChanged("FastActive");
			}
		}

		public bool CanConnectDisconnect
		{
			get
			{
				if (!this.canConnectDisconnect)
				{
					return false;
				}
				return this.ConnectionState != ConnectionState.Disconnecting;
			}
		}

		public bool IsBusy
		{
			get
			{
				return this.ConnectionState == ConnectionState.Connecting || this.ConnectionState == ConnectionState.Disconnecting;
			}
		}

		public string ConnectionStateText
		{
			get
			{
				ResourceName resourceName = this.GetConnectionStateResourceName();
				return (resourceName == null) ? null : resourceName.ToString();
			}
		}

		/// <summary>
		/// Returns null unless connected. If the elapsed time has reached at least one day it uses
		/// the day-including format, and below a day it uses the other format; for example, 1 day 2
		/// hours takes the first and 3 minutes takes the second. In both cases a resource prefix is
		/// added in front.
		/// </summary>
		public virtual string ConnectionTime
		{
			get
			{
				if (this.ConnectionState != ConnectionState.Connected)
				{
					return null;
				}
				TimeSpan elapsed = this.connectionStopwatch.Elapsed;
				string prefix = StringResources.GetString(11368);
				string formatted = (elapsed.Days > 0)
					? elapsed.ToString(StringResources.GetString(11376))
					: elapsed.ToString(StringResources.GetString(11408));
				return prefix + formatted;
			}
		}

		private ResourceName GetConnectionStateResourceName()
		{
			switch (this.ConnectionState)
			{
			case ConnectionState.Disconnected:
				return ResourceNames.MainForm_ConnectionState_Disconnected;
			case ConnectionState.Connecting:
				// While connecting over SoftEther with the updater busy, a separate text shows
				// that the driver is being installed.
				if (this.Context.ConnectManager.GetProtocol() == VpnProtocol.SoftEther && this.Context.SoftEtherVpnUpdater.IsBusy)
				{
					return ResourceNames.MainForm_ConnectionState_ConnectingInstallingSoftEther;
				}
				return ResourceNames.MainForm_ConnectionState_Connecting;
			case ConnectionState.Connected:
				return ResourceNames.MainForm_ConnectionState_Connected;
			case ConnectionState.Disconnecting:
				return ResourceNames.MainForm_ConnectionState_Disconnecting;
			default:
				return null;
			}
		}

		/// <summary>
		/// The plan counts as expired only when the details say it cannot connect and the survey is
		/// not completed. CanConnect false with SurveyCompleted true gives false here.
		/// </summary>
		public bool IsPlanExpired
		{
			get
			{
				ServerDetails serverDetails = (ServerDetails)((IClientServices)this.BaseWindowVM.Context).AppSettings.Settings.ServerDetails;
				if (serverDetails.CanConnect)
				{
					return false;
				}
				return !serverDetails.SurveyCompleted;
			}
		}

		public bool ShowIP
		{
			get
			{
				// Hidden while a lookup is pending, and also when the address is null, empty or
				// whitespace.
				if (this.updatingIP)
				{
					return false;
				}
				return !string.IsNullOrWhiteSpace(this.IPAddress);
			}
		}

		public bool UpdatingIP
		{
			get
			{
				return this.updatingIP;
			}
			private set
			{
				// The extra notification is raised only when the value actually changes.
				if (this.SetProperty<bool>(ref this.updatingIP, value, "UpdatingIP", null))
				{
					this.RaisePropertyChanged(StringResources.GetString(11456));
				}
			}
		}

		public string IPAddress
		{
			get
			{
				return this.ipAddress;
			}
			private set
			{
				if (this.SetProperty<string>(ref this.ipAddress, value, nameof(IPAddress), null))
				{
					this.RaisePropertyChanged(nameof(ShowIP));
				}
			}
		}

		public Uri CountryFlag
		{
			get
			{
				return this.countryFlag;
			}
			private set
			{
				this.SetProperty<Uri>(ref this.countryFlag, value, nameof(CountryFlag), null);
			}
		}

		public string Country
		{
			get
			{
				return this.country;
			}
			private set
			{
				this.SetProperty<string>(ref this.country, value, nameof(Country), null);
			}
		}

		public string UpgradeButtonText
		{
			get
			{
				ServerDetails serverDetails = (ServerDetails)this.Context.AppSettings.Settings.ServerDetails;
				UpgradeOptions upgradeOptions = (UpgradeOptions)serverDetails.UpgradeAction;
				// Upgrade or UpgradeFromPaid wins over Extend. With none of the three set, the
				// text is null.
				if (upgradeOptions.Upgrade != null || upgradeOptions.UpgradeFromPaid != null)
				{
					return ResourceNames.UpgradeYourPlan.ToString();
				}
				if (upgradeOptions.Extend != null)
				{
					return ResourceNames.ExtendYourPlan.ToString();
				}
				return null;
			}
		}

		public Calmedor.Core.NoDataReason? NoDataReason
		{
			get
			{
				return this.noDataReason;
			}
			// Setting the same reason again does nothing, so its notice is not rebuilt. Null
			// clears the notice, and each known reason swaps in its own notice through
			// CurrentNotificationVM.
			set
			{
				if (value == this.noDataReason)
				{
					return;
				}
				this.noDataReason = value;
				this.RaisePropertyChanged("NoDataReason");
				if (value.HasValue)
				{
					switch (value.GetValueOrDefault())
					{
					case Calmedor.Core.NoDataReason.Internet:
						this.CurrentNotificationVM = this.NotificationFactory().CreateNoInternetNotice();
						break;
					case Calmedor.Core.NoDataReason.ApiIsNotReachable:
						this.CurrentNotificationVM = this.NotificationFactory().CreateRetryableApiError();
						break;
					// The ReachingApi notice is shown only if that reason is still current 3
					// seconds later. If the reason changes to None within 3 seconds, no notice
					// appears.
					case Calmedor.Core.NoDataReason.ReachingApi:
					{
						DispatcherTimer timer = new DispatcherTimer
						{
							Interval = TimeSpan.FromSeconds(3.0)
						};
						// The handler stops its own timer, so each ReachingApi assignment fires at
						// most once.
						timer.Tick += delegate(object sender, EventArgs args)
						{
							timer.Stop();
							if (this.noDataReason == Calmedor.Core.NoDataReason.ReachingApi)
							{
								this.CurrentNotificationVM = this.NotificationFactory().CreateReachingApiNotice();
							}
						};
						timer.Start();
						break;
					}
					case Calmedor.Core.NoDataReason.TokenError:
						this.CurrentNotificationVM = this.NotificationFactory().CreateLogoutRequiredPrompt();
						break;
					// None means data has arrived. It clears any notice and runs the startup
					// steps, which take effect only once.
					case Calmedor.Core.NoDataReason.None:
						this.CurrentNotificationVM = null;
						this.OnDataAvailable();
						break;
					}
				}
				else
				{
					this.CurrentNotificationVM = null;
				}
				this.logger.Debug(string.Format(StringResources.GetString(11544), value));
			}
		}

		public IDialogViewModel CurrentNotificationVM
		{
			get
			{
				return this.currentNotificationVM;
			}
			// The view model owns the current notice. Replacing it with a different object
			// disposes the old one if it is IDisposable, while assigning the same instance does
			// nothing.
			set
			{
				if (object.Equals(value, this.currentNotificationVM))
				{
					return;
				}
				IDisposable disposable = this.currentNotificationVM as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
				this.currentNotificationVM = value;
				this.RaisePropertyChanged("CurrentNotificationVM");
				this.RaisePropertyChanged(StringResources.GetString(11628));
				this.RaisePropertyChanged(StringResources.GetString(11662));
			}
		}

		public bool HasNotification
		{
			get
			{
				return this.CurrentNotificationVM != null;
			}
		}

		public bool IsWarningNotification
		{
			get
			{
				return this.CurrentNotificationVM != null && this.CurrentNotificationVM.IsWarning;
			}
		}

		public bool IsInstallingSoftEtherVpnDriver
		{
			get
			{
				// The installing flag counts only while the state is Connecting, and in any other
				// state it reads false.
				if (!this.isInstallingSoftEtherVpnDriver)
				{
					return false;
				}
				return this.ConnectionState == ConnectionState.Connecting;
			}
			private set
			{
				this.SetProperty<bool>(ref this.isInstallingSoftEtherVpnDriver, value, "IsInstallingSoftEtherVpnDriver", null);
			}
		}

		#region Methods

		private void OnMessageAdded(object sender, ExpiringMessage message)
		{
			// Passes null event args. OnMessagesCollectionChanged ignores them and only raises the
			// unread-count properties.
			this.OnMessagesCollectionChanged(sender, null);
		}

		internal void RefreshMessages()
		{
			this.RaisePropertyChanged("HasUnreadMessages");
			this.RaisePropertyChanged("UnreadMessagesCount");
		}

		private void OnMessagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			this.RefreshMessages();
		}

		private void SetCanConnectDisconnect(bool value)
		{
			this.canConnectDisconnect = value;
			this.RaisePropertyChanged(StringResources.GetString(11788));
		}

		private void OnSettingsRequireNewConnection(object sender, EventArgs e)
		{
			// Reconnect notices about changed settings are shown only while a connection exists or
			// is in progress.
			if (this.ConnectionState == ConnectionState.Disconnected)
			{
				return;
			}
			string message;
			// The factory returns the notice text through the out parameter, and AddNotification
			// uses that text to skip notices already shown.
			Func<IDialogViewModel> factory = this.NotificationFactory().ReconnectForSettingsOnlyNewConnection(out message);
			this.AddNotification(message, factory, true);
		}

		private void OnVpnTypeChanged(object sender, EventArgs e)
		{
			if (this.ConnectionState == ConnectionState.Disconnected)
			{
				return;
			}
			string message;
			Func<IDialogViewModel> factory = this.NotificationFactory().GetNewVpnTypeReconnectFactory(out message);
			this.AddNotification(message, factory, true);
		}

		protected virtual void OnSelectedServerChanged()
		{
			this.RaisePropertyChanged("SelectedServerDisplayName");
			this.RaisePropertyChanged("SelectedServerTooltip");
			this.RaisePropertyChanged("ShowSelectedServerTooltip");
			this.RaisePropertyChanged("SelectedServerFlag");
		}

		private void OnCurrentNetworkChanged(object sender, NetworkInfo network)
		{
			this.OnSelectedServerChanged();
		}

		private void OnConnectionInfoChanged(object sender, ServerSnapshot snapshot)
		{
			this.UpdateBandwidth();
		}

		private void UpdateBandwidth()
		{
			this.UpdateTrafficIndicator(this.Context.AppSettings.Settings.BandwidthStats.Bandwidth, this.Context.AppSettings.Settings.BandwidthStats.BandwidthAvailable, null);
		}

		protected virtual void OnUserConfigurationChanged(object sender, ServerDetails details)
		{
			this.RaisePropertyChanged(StringResources.GetString(12026));
			this.RaisePropertyChanged(StringResources.GetString(12064));
			this.RaisePropertyChanged(StringResources.GetString(12090));
			this.UpdateBandwidth();
		}

		private void OnSoftEtherInstallingChanged(object sender, bool isInstalling)
		{
			// The state-text notification is raised on the dispatcher before the flag changes,
			// because this event may come from another thread.
			DispatcherProvider.Current.Invoke(delegate()
			{
				this.RaisePropertyChanged(StringResources.GetString(11148));
			});
			this.IsInstallingSoftEtherVpnDriver = isInstalling;
		}

		protected override void OnLanguageChanged(object sender, EventArgs e)
		{
			base.OnLanguageChanged(sender, e);
			DispatcherProvider.Current.Invoke(delegate()
			{
				this.RaisePropertyChanged(StringResources.GetString(11148));
			});
			((Calmedor.ViewModels.TrafficIndicatorVM)(object)this.TrafficIndicatorVM).RefreshTexts();
		}

		private void OnReconnectStateChanged(object sender, bool reconnecting)
		{
			// Once reconnecting ends, the public IP is looked up again after a 1000 ms delay.
			if (!reconnecting)
			{
				this.RefreshPublicIPAddress(1000);
			}
		}

		protected virtual async void OnConnectManagerOnConnectionStateChanged(object sender, ConnectionStateEventArgs args)
		{
			ConnectionState state = args.GetState();
			// ConnectionState is set on the dispatcher because its setter raises UI notifications.
			DispatcherProvider.Current.Invoke<ConnectionState>(() => this.ConnectionState = state);
			// Fast mode is reported only while Connected, and every other state clears it.
			this.FastActive = state == ConnectionState.Connected && args.FastActive;
			if (state == ConnectionState.Connected)
			{
				// The IsEnabled check keeps a repeated Connected event from restarting the timer.
				// Any other state resets the stopwatch to zero, so each new connection is timed
				// from 0.
				if (!this.connectionTimer.IsEnabled)
				{
					this.connectionStopwatch.Start();
					this.connectionTimer.Start();
				}
			}
			else if (this.connectionTimer.IsEnabled)
			{
				this.connectionStopwatch.Reset();
				this.connectionTimer.Stop();
			}

			if (state == ConnectionState.Disconnected)
			{
				// A pending server switch turns this disconnect into a new connect. The return
				// skips the counter, the wasConnected reset and the IP refresh; the connect's own
				// state events handle those.
				if (this.reconnectAfterDisconnect)
				{
					this.reconnectAfterDisconnect = false;
					await this.ConnectInternalAsync(true, this.reconnectChangeCurrent, false, false);
					return;
				}
				this.disconnectCount++;
				if (this.disconnectCount == 5)
				{
					this.disconnectCount = 0;
					// For example, on the fifth disconnect after a session that reached Connected,
					// with RateConnection on, a one-shot thread-pool timer fires after 2000 ms. It
					// shows the rate prompt only if the manager still reports Disconnected, and
					// then disposes itself.
					if (this.wasConnected && this.Context.AppSettings.Settings.RateConnection)
					{
						Timer rateTimer = null;
						rateTimer = new Timer(delegate(object timerState)
						{
							if (this.Context.ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
							{
								this.ShowRateConnection = true;
							}
							rateTimer.Dispose();
						}, null, (long)TimeSpan.FromSeconds(2.0).TotalMilliseconds, -1L);
					}
				}
				this.wasConnected = false;
				this.RefreshPublicIPAddress(1000);
			}
			else if (state == ConnectionState.Connected)
			{
				this.wasConnected = true;
				this.RefreshPublicIPAddress(1000);
			}
		}

		/// <summary>
		/// The factory's result is cast to TimedNotice, so a factory that returns another type
		/// throws InvalidCastException. Both callers pass true, so their notices hide automatically
		/// after 5.0.
		/// </summary>
		private void AddNotification(string message, Func<IDialogViewModel> notificationFactory, bool clearAfter = true)
		{
			if (this.shownNotifications.Contains(message))
			{
				return;
			}
			TimedNotice notice = (TimedNotice)(object)notificationFactory();
			notice.StateChanged += this.OnNoticeStateChanged;
			if (clearAfter)
			{
				notice.StartAutoHideTimer(5.0);
			}
			// Assigning here disposes any notice that was shown before.
			this.CurrentNotificationVM = notice;
		}

		private void ShowPricingPages()
		{
			((IViewActions)this.BaseWindowVM.PricingPages).OnPrimaryAction();
		}

		private void OnIpInfoChanged(object sender, IpInfo ipInfo)
		{
			this.UpdatingIP = false;
			try
			{
				// With null ipInfo the flag lookup gets null and the country is null. Any
				// exception, such as a null CountryCode, clears both fields. The IP is set
				// afterwards in every case.
				this.CountryFlag = ResourceLoaders.ResourceLoader.GetUri((ipInfo != null) ? ipInfo.CountryCode.ToLower() : null);
				this.Country = ipInfo?.CountryName;
			}
			catch
			{
				this.CountryFlag = null;
				this.Country = null;
			}
			this.IPAddress = ipInfo?.Ip;
		}

		private void RefreshPublicIPAddress(int delay = 1000)
		{
			// UpdatingIP stays true until OnIpInfoChanged clears it. The fetcher call runs on a
			// thread-pool task so the caller does not wait.
			this.UpdatingIP = true;
			Task.Run(() => this.Context.IPFetcher.SetRefreshInterval(delay));
		}

		public virtual async Task TryConnectToServerAsync(NetworkInfo server, bool changeCurrent)
		{
			// Stores the explicit selection so ResolveSelectedServer uses it. With changeCurrent
			// set, the tracker's current network changes as well.
			this.selectedNetworkInfo = server;
			if (changeCurrent)
			{
				this.Context.GetNetworkTracker().Current = server;
			}
			this.OnSelectedServerChanged();
			if (this.Context.ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
			{
				this.reconnectAfterDisconnect = false;
				await this.ConnectInternalAsync(true, changeCurrent, false, false);
			}
			else
			{
				this.reconnectAfterDisconnect = true;
				this.reconnectChangeCurrent = changeCurrent;
				await this.ConnectInternalAsync(false, true, false, false);
			}
		}

		public async Task ConnectInternalAsync(bool connect, bool changeCurrent = true, bool ignoreBwSpent = false, bool ignoreUnlimitedFreeCheck = false)
		{
			// connect false means disconnect. changeCurrent and both ignore flags are not read on
			// this path.
			if (!connect)
			{
				await this.Context.ConnectManager.DisconnectAsync(false);
				return;
			}
			ConnectionState state = this.Context.ConnectManager.GetConnectionState();
			// A connect is refused, with a warning, unless the manager reports Disconnected.
			if (state != ConnectionState.Disconnected)
			{
				this.logger.Warn(string.Format(StringResources.GetString(29634), state));
				return;
			}
			if (!this.ValidateBeforeConnect(ignoreBwSpent, ignoreUnlimitedFreeCheck))
			{
				// A failed check re-enables the button, since no state change will follow.
				this.SetCanConnectDisconnect(true);
				return;
			}
			NetworkInfo server = this.ResolveSelectedServer();
			// Saves the chosen server's id and display name, so the name fallback in
			// SelectedServerDisplayName can show them later.
			if (changeCurrent)
			{
				this.Context.AppSettings.Settings.SelectedServerId = server.Id;
				this.Context.AppSettings.Settings.SelectedServerDisplayName = server.DisplayName;
				this.Context.AppSettings.Save();
			}
			NetworkInfo exit = server.Exit;
			// The exit host is passed only for multihop servers whose Exit is set, and is null
			// otherwise.
			bool connected = await this.Context.ConnectManager.ConnectAsync(server.HostName, (exit != null) ? exit.HostName : null, this.Context.AppSettings.Settings.VpnType, false, 0, null);
			// On success the button is re-enabled by the ConnectionState change. A false result
			// leaves no state change, so it is re-enabled here.
			if (!connected)
			{
				this.SetCanConnectDisconnect(true);
			}
		}

		protected virtual bool ValidateBeforeConnect(bool ignoreBwSpent, bool ignoreUnlimitedFreeCheck)
		{
			// An expired plan runs the pricing pages' secondary action and blocks the connect.
			if (this.IsPlanExpired)
			{
				((IViewActions)this.BaseWindowVM.PricingPages).OnSecondaryAction();
				return false;
			}
			return true;
		}

		public string AccountType
		{
			get
			{
				return (string)((r0EPCfCJbTLFiNNnXfa.ExpirationInfo)((ServerDetails)this.Context.AppSettings.Settings.ServerDetails).Plan).Type;
			}
		}

		private void OnDataAvailable()
		{
			if (this.initialDataHandled)
			{
				return;
			}
			this.initialDataHandled = true;
			// The expired-plan prompt is shown before the network check, so it appears even when
			// the network is blocked. A blocked network returns before the IP refresh, so the
			// connect button stays disabled.
			if (this.IsPlanExpired)
			{
				((IViewActions)this.BaseWindowVM.PricingPages).OnSecondaryAction();
			}
			if (this.Context.ConnectManager.IsNetworkBlocked())
			{
				return;
			}
			this.RefreshPublicIPAddress(0);
			this.SetCanConnectDisconnect(true);
		}

		/// <summary>
		/// Returns the value the traffic view model produces through its out parameter. With
		/// traffic info the log line gets all six counters, and without it only speed and
		/// bandwidth.
		/// </summary>
		protected int UpdateTrafficIndicator(int bandwidth, int bandwidthAvailable, TrafficInfo traffic = null)
		{
			int result;
			double speed;
			((Calmedor.ViewModels.TrafficIndicatorVM)(object)this.TrafficIndicatorVM).Update(bandwidth, bandwidthAvailable, out result, out speed);
			this.logger.Debug((traffic == null)
				? string.Format(StringResources.GetString(12310), speed, bandwidth)
				: string.Format(StringResources.GetString(12120), new object[]
				{
					traffic.CurrentTrafficIn,
					traffic.CurrentTrafficOut,
					traffic.AddedTrafficSinceLastUpdateIn,
					traffic.AddedTrafficSinceLastUpdateOut,
					speed,
					bandwidth
				}));
			return result;
		}

		private void OnNoticeStateChanged(object sender, NoticeEventArgs args)
		{
			TimedNotice notice = (TimedNotice)sender;
			// Unsubscribes so each notice reports to this handler once. Titles of non-warning
			// notices are recorded, so AddNotification can skip them later. Clearing
			// CurrentNotificationVM disposes the notice.
			notice.StateChanged -= this.OnNoticeStateChanged;
			if (!args.IsWarning)
			{
				this.shownNotifications.Add(notice.Title);
			}
			this.CurrentNotificationVM = null;
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// The base is always disposed first. Handler removal runs only on the disposing path, and
		/// clearing CurrentNotificationVM there also disposes any shown notice.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (!disposing)
			{
				return;
			}
			this.CurrentNotificationVM = null;
			this.Context.ConnectManager.ConnectionStateChanged -= new EventHandler<ConnectionStateEventArgs>(this.OnConnectManagerOnConnectionStateChanged);
			this.Context.ConnectManager.RemoveReconnectStateHandler(new EventHandler<bool>(this.OnReconnectStateChanged));
			this.Context.IPFetcher.RemoveStatusChanged(new EventHandler<IpInfo>(this.OnIpInfoChanged));
			this.Context.MessageCenter.RemoveMessageAddedHandler(new EventHandler<ExpiringMessage>(this.OnMessageAdded));
			((INotifyCollectionChanged)this.Context.MessageCenter.Messages).CollectionChanged -= new NotifyCollectionChangedEventHandler(this.OnMessagesCollectionChanged);
			this.Context.SoftEtherVpnUpdater.RemoveIsBusyChangedHandler(new EventHandler<bool>(this.OnSoftEtherInstallingChanged));
			this.Context.AppSettings.Settings.RemoveUserInfoChanged(new EventHandler<ServerDetails>(this.OnUserConfigurationChanged));
			this.Context.AccountDataLoader.ConnectionInfoChanged -= this.OnConnectionInfoChanged;
			this.Context.GetNetworkTracker().RemoveCurrentNetworkChanged(new EventHandler<NetworkInfo>(this.OnCurrentNetworkChanged));
			this.Context.AppSettings.Settings.RemoveVpnTypeChanged(new EventHandler(this.OnVpnTypeChanged));
			this.Context.AppSettings.Settings.RemoveRequireNewConnection(new EventHandler(this.OnSettingsRequireNewConnection));
		}

		#endregion

		private void OnConnectionTimerTick(object sender, EventArgs e)
		{
			this.RaisePropertyChanged(StringResources.GetString(11190));
		}

		private void OnBecomePro(object parameter)
		{
			this.ShowPricingPages();
		}

		private async void OnConnectDisconnect(object parameter)
		{
			// The button is disabled before the async call, and one of the ConnectInternalAsync
			// paths or the next state change enables it again. The current manager state picks the
			// action: connect when Disconnected, otherwise disconnect.
			this.SetCanConnectDisconnect(false);
			await this.ConnectInternalAsync(this.Context.ConnectManager.GetConnectionState() == ConnectionState.Disconnected, true, false, false);
		}

		private void OnRateShowFeedback(object parameter)
		{
			SafeUrlOpener.TryOpenUrl(this.Context.AppSettings.Settings.ServerDetails.Rating.Feedback);
		}

		private bool CanRateShowFeedback()
		{
			return !string.IsNullOrEmpty(this.Context.AppSettings.Settings.ServerDetails.Rating.Feedback);
		}

		private void OnRateShowReview(object parameter)
		{
			SafeUrlOpener.TryOpenUrl(this.Context.AppSettings.Settings.ServerDetails.Rating.Review);
		}

		private bool CanRateShowReview()
		{
			return !string.IsNullOrEmpty(this.Context.AppSettings.Settings.ServerDetails.Rating.Review);
		}
	}
}
