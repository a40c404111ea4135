using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using AccountData;
using Accounts;
using ConnectionEvents;
using DelegateCommands;
using ExceptionNotifications;
using Calmedor.ComLib;
using Calmedor.Common.Localization;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using IpAddresses;
using Logging;
using MainWindowModels;
using Messaging;
using Navigation;
using NotificationBars;
using NotificationEvents;
using NotificationFactories;
using Notifications;
using ProgressViewModels;
using ResourceLoaders;
using TunnelControllerContracts;
using WindowViewModels;

namespace MainWindowViewModels
{
  /// <summary>
  ///   This is the base ViewModel of the main GUI window.
  /// </summary>
  internal abstract class ConnectionViewModelBase : WindowViewModelBase
  {
    private readonly HashSet<string> _mutedNotifications = new HashSet<string>();

    private bool _wasArtificialDisconnected;

    private ConnectionState _connectionState;
    private bool _updatingIP = true;

    private object _ipAddress = string.Empty;
    private object _flagUri;

    private static readonly Logger Logger = new Logger(nameof(ConnectionViewModelBase));

    private object _country;

    private bool _reconnectAfterDisconnect;
    private bool _reconnectChangeCurrent;

    private readonly DispatcherTimer _connectionTimer = new DispatcherTimer();

    /// <summary>
    ///   Backing field for <see cref="NoDataReason" />.
    /// </summary>
    private NoDataReasons? _noDataReasons;

    private object _currentNotification;

    protected Stopwatch connectStopwatch;

    private bool _canConnectDisconnect;

    /// <summary>
    ///   Backing field for <see cref="IsInstallingSoftEtherVpnDriver" />.
    /// </summary>
    private bool _isInstallingSoftEtherVpnDriver;

    private NetworkInfo _currentNetworkInfo;

    private readonly UpgradeBannerGenerator _notificationFactory;

    /// <summary>
    ///   Initializes a new instance of the <see cref="ConnectionViewModelBase"/> class.
    /// </summary>
    /// <param name="aContext"></param>
    protected ConnectionViewModelBase(MainWindowViewModel aContext)
      : base(aContext) {
      // Handlers attach here and detach in Dispose; every subscription added here needs a matching
      // removal there, or the shared Context keeps this view model alive after the window closes.
      Context.ConnectManager.ConnectionStateChanged += OnConnectManagerOnConnectionStateChanged;
      Context.ConnectManager.ShutdownExited += OnShutdownExited;
      Context.AppSettings.Settings.UserConfigurationChanged += OnUserConfigurationChanged;
      Context.Servers.CurrentServerChanged += OnSelectedServerChanged;
      Context.AppSettings.Settings.SelectedServerSettingsChanged += OnSelectedServerSettingsChanged;
      Context.AppSettings.Settings.SettingsChanged += OnSettingsChanged;
      Context.SoftEtherVpnUpdater.InstallingChanged += OnSoftEtherInstallingChanged;
      Context.IPFetcher.IpChanged += OnIpChanged;
      Context.AccountDataLoader.AccountDataLoaded += OnAccountDataLoaded;
      Context.MessageCenter.MessageUpdated += OnMessageUpdated;
      ((INotifyCollectionChanged)Context.MessageCenter.Messages).CollectionChanged += MessageCenter_CollectionChanged;

      TrafficIndicatorVM = new Calmedor.ViewModels.TrafficIndicatorVM();

      _connectionTimer.Interval = TimeSpan.FromSeconds(1);
      _connectionTimer.Tick += OnConnectionTimerTick;

      CommandBecomePro = new RelayCommand(OnBecomePro, null);
      CommandConnectDisconnect = new RelayCommand(OnConnectDisconnect, null);

      NavigationVM = new Calmedor.ViewModels.NavigationVM(aContext);

      _notificationFactory = new UpgradeBannerGenerator(aContext);
    }

    /// <summary>
    /// Gets the generator of the notification bars.
    /// </summary>
    public UpgradeBannerGenerator GetNotificationFactory() {
      return _notificationFactory;
    }

    public bool HasUnreadMessages {
      get { return (UnreadMessagesCount > 0); }
    }

    /// <summary>
    /// Gets the unread messages count.
    /// </summary>
    /// <value>
    /// The unread messages count.
    /// </value>
    public Int32 UnreadMessagesCount {
      get {
        return Context.MessageCenter.Messages.Count(m => !m.Message.IsRead);
      }
    }

    /// <summary>
    ///   Gets the traffic indicator VM.
    /// </summary>
    /// <value>
    ///   The traffic indicator VM.
    /// </value>
    public ProgressViewModel TrafficIndicatorVM { get; private set; }

    /// <summary>
    ///   Gets the navigation VM.
    /// </summary>
    /// <value>
    ///   The navigation VM.
    /// </value>
    public NavigationModel NavigationVM { get; private set; }

    /// <summary>
    ///   Gets the command connect disconnect.
    /// </summary>
    /// <value>
    ///   The command connect disconnect.
    /// </value>
    public ICommand CommandConnectDisconnect { get; private set; }

    /// <summary>
    ///   Gets the command become pro.
    /// </summary>
    /// <value>
    ///   The command become pro.
    /// </value>
    public ICommand CommandBecomePro { get; private set; }

    /// <summary>
    /// Gets the current server.
    /// </summary>
    protected NetworkInfo GetCurrentServer() {
      return (_currentNetworkInfo ?? Context.Servers.Current);
    }


    /// <summary>
    ///   Gets the selected server display name.
    /// </summary>
    /// <value>
    ///   The selected server display name.
    /// </value>
    public string SelectedServerDisplayName {
      get {
        string selectedServerDisplayName;
        // A missing current server surfaces as a NullReferenceException; the stored display name
        // from settings is used instead.
        try {
          selectedServerDisplayName = GetCurrentServer().DisplayName;
        }
        catch (NullReferenceException) {
          selectedServerDisplayName = Context.AppSettings.Settings.SelectedServerDisplayName;

          // A selected id of -1 with no stored name falls back to the server list's own default
          // name.
          if (selectedServerDisplayName == null && Context.AppSettings.Settings.SelectedServerId == -1) {
            selectedServerDisplayName = Context.Servers.FallbackDisplayName();
          }
        }

        return selectedServerDisplayName;
      }
    }

    /// <summary>
    ///   Gets the selected server flag.
    /// </summary>
    /// <value>
    ///   The selected server flag.
    /// </value>
    public Uri SelectedServerFlag {
      get
      {
        NetworkInfo serverInfo = GetCurrentServer();
        
        string url = serverInfo == null ? null : serverInfo.Flag;
        
        return (Uri)ResourceLoader.GetUri(url);
      }
    }

    /// <summary>
    ///   Gets the state of the connection.
    /// </summary>
    public ConnectionState ConnectionState {
      get { return _connectionState; }
      private set {
        // Equal values return early, so no property notifications or command re-enable happen for
        // repeated states.
        if (value == _connectionState) { return; }

        _connectionState = value;

        RaisePropertyChanged(nameof(ConnectionState));

        RaisePropertyChanged(nameof(IsConnected));

        RaisePropertyChanged(nameof(IsDisconnected));

        RaisePropertyChanged(nameof(IsBusy));

        RaisePropertyChanged(nameof(ConnectionTime));

        RaisePropertyChanged(nameof(ConnectionStateText));

        RaisePropertyChanged(nameof(IsInstallingSoftEtherVpnDriver));

        // Every real state change re-enables the connect/disconnect command.
        SetCanConnectDisconnect(true);
      }
    }

    /// <summary>
    ///   Gets a value indicating whether this instance is connected.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is connected; otherwise, <c>false</c>.
    /// </value>
    public bool IsConnected {
      get { return (ConnectionState == ConnectionState.Connected); }
    }

    /// <summary>
    ///   Gets a value indicating whether this instance is disconnected.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is disconnected; otherwise, <c>false</c>.
    /// </value>
    public bool IsDisconnected {
      get { return (ConnectionState == ConnectionState.Disconnected); }
    }

    /// <summary>
    ///   Gets a value indicating whether this instance can connect disconnect.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance can connect disconnect; otherwise, <c>false</c>.
    /// </value>
    public bool CanConnectDisconnect {
      // Even when enabled, the command stays unavailable while the connection is disconnecting.
      get {
        if (_canConnectDisconnect) {
          return (ConnectionState != ConnectionState.Disconnecting);
        }
        else {
          return false;
        }
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is busy.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is busy; otherwise, <c>false</c>.
    /// </value>
    public bool IsBusy {
      get {
        return ((ConnectionState == ConnectionState.Connecting) ||
                        (ConnectionState == ConnectionState.Disconnecting));
      }
    }

    /// <summary>
    /// Gets the state of the connection text.
    /// </summary>
    /// <value>
    /// The state of the connection text.
    /// </value>
    public string ConnectionStateText {
      get {
        var result = GetConnectionStateErrorCode();

        if (result != null) { return result.ToString(); }

        return null;
      }
    }
    

    /// <summary>
    ///   Gets the connection time.
    /// </summary>
    /// <value>
    ///   The connection time.
    /// </value>
    public virtual string ConnectionTime {
      get {
        if (ConnectionState == ConnectionState.Connected) {
          TimeSpan diff = connectStopwatch.Elapsed;

          // Days appear only after the first full day; for 1 day, 2 hours, 3 minutes and 4 seconds
          // this gives "1d, 02:03:04", and below a day just "02:03:04".
          return $"{(diff.Days > 0 ? diff.ToString("d'd, '") : string.Empty)}{diff.ToString(@"hh\:mm\:ss")}";
        }

        return null;
      }
    }

    /// <summary>
    /// Gets the name of the connection state resource.
    /// </summary>
    /// <returns></returns>
    private ResourceName GetConnectionStateErrorCode() {
      switch (ConnectionState) {
        case ConnectionState.Connecting:
          // The installing text is shown only while connecting with the SoftEther protocol and its
          // updater busy.
          if (Context.ConnectManager.VpnProtocol == VpnProtocol.SoftEther && Context.SoftEtherVpnUpdater.IsBusy) {
            return ResourceNames.MainForm_ConnectionState_ConnectingInstallingSoftEther;
          }
          else {
            return ResourceNames.MainForm_ConnectionState_Connecting;
          }

        case ConnectionState.Disconnected:
          return ResourceNames.MainForm_ConnectionState_Disconnected;

        case ConnectionState.Connected:
          return ResourceNames.MainForm_ConnectionState_Connected;

        case ConnectionState.Disconnecting:
          return ResourceNames.MainForm_ConnectionState_Disconnecting;

        default:
          return null;
      }
    }

    /// <summary>
    ///   Gets a value indicating whether this instance is plan expired.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is plan expired; otherwise, <c>false</c>.
    /// </value>
    public bool IsPlanExpired {
      get {
        // CanConnect wins: an account that can connect is never treated as expired, whatever its
        // plan.
        if (BaseWindowVM.Context.AppSettings.Settings.AccountInfo.CanConnect) { return false; }

        return !BaseWindowVM.Context.AppSettings.Settings.AccountInfo.HasValidPlan;
      }
    }

    /// <summary>
    ///   Gets or sets a value indicating whether [updating IP].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [updating IP]; otherwise, <c>false</c>.
    /// </value>
    public bool UpdatingIP {
      get { return _updatingIP; }
      private set {
        SetProperty(ref _updatingIP, value, nameof(UpdatingIP), null);
      }
    }

    /// <summary>
    /// Gets the current ip
    /// </summary>
    /// <value>
    /// The ip
    /// </value>
    public string IPAddress {
      get { return (string)_ipAddress; }
      private set {
        _ipAddress = value;
        RaisePropertyChanged(nameof(IPAddress));
      }
    }

    /// <summary>
    /// Gets the current country flag
    /// </summary>
    /// <value>
    /// The country flag
    /// </value>
    public Uri CountryFlag {
      get { return (Uri)_flagUri; }
      private set {
        _flagUri = value;
        RaisePropertyChanged(nameof(CountryFlag));
      }
    }

    /// <summary>
    /// Gets the current country
    /// </summary>
    /// <value>
    /// The country
    /// </value>
    public string Country {
      get { return (string)_country; }
      private set {
        _country = value;
        RaisePropertyChanged(nameof(Country));
      }
    }


    /// <summary>
    /// Gets the upgrade button text.
    /// </summary>
    /// <value>
    /// The upgrade button text.
    /// </value>
    public string UpgradeButtonText {
      get {
        AccountInfo user = Context.AppSettings.Settings.AccountInfo;

        // Either upgrade data wins over an extension; with none of the three the button text is
        // null.
        if (user.Plan.PlanInfo != null || user.Plan.UpgradeInfo != null) {
          return ResourceNames.UpgradeYourPlan.ToString();
        }

        if (user.Plan.Extension == null) {
          return null;
        }

        return ResourceNames.ExtendYourPlan.ToString();
      }
    }
    
    /// <summary>
    /// Gets or sets the no data reason.
    /// </summary>
    /// <value>
    /// The no data reason.
    /// </value>
    public NoDataReasons? NoDataReason {
      get { return _noDataReasons; }
      set {
        if (value == _noDataReasons) { return; }

        _noDataReasons = value;

        RaisePropertyChanged(nameof(NoDataReason));

        // A null reason clears the bar the same way None does, but without running the one-time
        // cleared handling.
        if (value != null) {
          switch (value) {
            case NoDataReasons.HaveLimitedDataLeft:
              CurrentNotificationVM = GetNotificationFactory().HaveLimitedDataLeft();
              break;
            case NoDataReasons.NoDataLeft:
              CurrentNotificationVM = GetNotificationFactory().NoDataLeft();
              break;
            case NoDataReasons.ConnectionWasStopped:
              // The stopped banner appears only after three seconds and only if the reason is
              // still ConnectionWasStopped then, so a quick change of reason suppresses it.
              var timer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(3)};
              timer.Tick += (o, eventArgs) => {
                timer.Stop();

                if (NoDataReason == NoDataReasons.ConnectionWasStopped) {
                  CurrentNotificationVM = GetNotificationFactory().ConnectionWasStopped();
                }
              };
              timer.Start();
              break;
            case NoDataReasons.DataAboutToEnd:
              CurrentNotificationVM = GetNotificationFactory().NoDataAboutToEnd();
              break;
            case NoDataReasons.None:
              CurrentNotificationVM = null;
              OnNoDataReasonCleared();
              break;
          }
        }
        else {
          CurrentNotificationVM = null;
        }

        Logger.Debug(String.Format("NoDataReason Changed {0}", value));
      }
    }

    /// <summary>
    /// Gets the current notification VM.
    /// </summary>
    /// <value>
    /// The current notification VM.
    /// </value>
    public NotificationBarVM CurrentNotificationVM {
      get {
        return _currentNotification as NotificationBarVM;
      }
      set {
        // The old notification is disposed before being replaced, so a bar must not be reused
        // after it is swapped out.
        if (Equals(value, _currentNotification)) { return; }

        (_currentNotification as IDisposable)?.Dispose();

        _currentNotification = value;

        RaisePropertyChanged(nameof(CurrentNotificationVM));
        RaisePropertyChanged(nameof(HasNotification));
        RaisePropertyChanged(nameof(IsWarningNotification));
      }
    }

    public bool HasNotification {
      get { return CurrentNotificationVM != null; }
    }

    public bool IsWarningNotification {
      get {
        return CurrentNotificationVM != null && CurrentNotificationVM.IsWarning;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is installing SoftEtherVPN driver.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is installing SoftEtherVPN driver; otherwise, <c>false</c>.
    /// </value>
    public bool IsInstallingSoftEtherVpnDriver {
      get {
        if (!_isInstallingSoftEtherVpnDriver) {
          return false;
        }
        else {
          // The installing flag is shown only while the state is Connecting; in any other state it
          // reads false even if installation continues.
          return ConnectionState == ConnectionState.Connecting;
        }
        
      }
      private set {
        SetProperty(ref _isInstallingSoftEtherVpnDriver, value, nameof(IsInstallingSoftEtherVpnDriver), null);
      }
    }


    /// <summary>
    /// Called when a message of the message center changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="message">The changed message.</param>
    private void OnMessageUpdated(object sender, HostContext message) {
      // A single changed message refreshes the unread count the same way a list change does.
      MessageCenter_CollectionChanged(sender, null);
    }

    /// <summary>
    /// Publishes the changed unread messages.
    /// </summary>
    private void MessageCenter_CollectionChanged(object sender, NotifyCollectionChangedEventArgs aE) {
      RaisePropertyChanged(nameof(HasUnreadMessages));
      RaisePropertyChanged(nameof(UnreadMessagesCount));
    }

    /// <summary>
    /// Sets whether the connect / disconnect command is enabled.
    /// </summary>
    /// <param name="aCanConnectDisconnect">
    /// if set to <c>true</c> the command is enabled.
    /// </param>
    private void SetCanConnectDisconnect(bool aCanConnectDisconnect) {
      _canConnectDisconnect = aCanConnectDisconnect;
      RaisePropertyChanged(nameof(CanConnectDisconnect));
    }

    /// <summary>
    /// Called when [settings changed].
    /// </summary>
    /// <param name="aSender">The sender.</param>
    /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
    private void OnSettingsChanged(object aSender, EventArgs e) {
      // Settings changes only prompt for a reconnect while a connection exists or is in progress.
      if (ConnectionState == ConnectionState.Disconnected) { return; }

      string key;
      Func<NotificationBarVM> createNotification = GetNotificationFactory().ReconnectForSettingsOnlyNewConnection(out key);

      ShowNotification(key, createNotification, true);
    }

    /// <summary>
    /// Called when [selected server settings changed].
    /// </summary>
    /// <param name="aSender">The sender.</param>
    /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
    private void OnSelectedServerSettingsChanged(object aSender, EventArgs e) {
      // As with general settings, server setting changes are ignored while disconnected.
      if (ConnectionState == ConnectionState.Disconnected) { return; }

      string key;
      Func<NotificationBarVM> createNotification = GetNotificationFactory().ReconnectForSelectedServer(out key);

      ShowNotification(key, createNotification, true);
    }

    /// <summary>
    /// Called when [selected server changed].
    /// </summary>
    protected virtual void OnSelectedServerChanged() {
      // The flag and name getters read GetCurrentServer, so both are raised whenever the server
      // changes.
      RaisePropertyChanged(nameof(SelectedServerDisplayName));
      RaisePropertyChanged(nameof(SelectedServerFlag));
    }

    /// <summary>
    /// Called when [selected server changed].
    /// </summary>
    /// <param name="aSender">The sender.</param>
    /// <param name="netinfo">The new current server.</param>
    private void OnSelectedServerChanged(object aSender, NetworkInfo netinfo) {
      OnSelectedServerChanged();
    }

    /// <summary>
    /// Called when the account data was loaded.
    /// </summary>
    private void OnAccountDataLoaded(object sender, AccountDataEventArgs e) {
      UpdateTrafficFromSettings();
    }

    /// <summary>
    /// Updates the traffic indicator from the stored traffic.
    /// </summary>
    private void UpdateTrafficFromSettings() {
      // Stored totals are replayed into the indicator whenever account data or user configuration
      // arrives.
      UpdateTraffic(Context.AppSettings.Settings.TrafficStatistics.TrafficIn,
                    Context.AppSettings.Settings.TrafficStatistics.TrafficOut,
                    null);
    }

    /// <summary>
    /// Called when [user configuration changed].
    /// </summary>
    /// <param name="aSender">The sender.</param>
    /// <param name="aUserConfig">The user configuration.</param>
    protected virtual void OnUserConfigurationChanged(object aSender, AccountInfo aUserConfig) {
      RaisePropertyChanged(nameof(AccountType));

      RaisePropertyChanged(nameof(UpgradeButtonText));

      UpdateTrafficFromSettings();
    }

    /// <summary>
    /// Called when the installation of the SoftEther driver starts or ends.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="isInstalling">if set to <c>true</c> [is installing].</param>
    private void OnSoftEtherInstallingChanged(object sender, bool isInstalling) {
      RaisePropertyChanged(nameof(ConnectionStateText));

      IsInstallingSoftEtherVpnDriver = isInstalling;
    }

    /// <summary>
    /// Called when [language changed].
    /// </summary>
    /// <param name="aSender">The sender.</param>
    /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
    protected override void OnLanguageChanged(object aSender, EventArgs e) {
      base.OnLanguageChanged(aSender, e);

      RaisePropertyChanged(nameof(ConnectionStateText));

      ((Calmedor.ViewModels.TrafficIndicatorVM)TrafficIndicatorVM).Reset();
    }

    /// <summary>
    /// Called when the VPN shutdown exited.
    /// </summary>
    /// <param name="aSender">The sender.</param>
    /// <param name="e">The shutdown flag.</param>
    private void OnShutdownExited(object aSender, bool e) {
      // The IP is fetched again only when the exit flag is false.
      if (!e) {
        RefreshIpAddress();
      }
    }

    /// <summary>
    /// Called when [connection state changed].
    /// </summary>
    /// <param name="aSender">The sender.</param>
    /// <param name="aE">The <see cref="ConnectionStateEventArgs" /> instance containing the event data.</param>
    protected virtual async void OnConnectManagerOnConnectionStateChanged(object aSender,
                                                                          ConnectionStateEventArgs aE) {
      ConnectionState cState = aE.ConnectionState;

      ConnectionState = cState;

      // The stopwatch restarts only when the timer is not already running, so a repeated Connected
      // event keeps the elapsed time instead of resetting it to zero.
      if (cState == ConnectionState.Connected) {
        if (!_connectionTimer.IsEnabled) {
          connectStopwatch = Stopwatch.StartNew();
          _connectionTimer.Start();
        }
      }
      else {
        // Any state other than Connected stops the ticks; ConnectionTime then returns null, so the
        // stale stopwatch is never shown.
        _connectionTimer.Stop();
      }

      // A pending switch is resumed here: when the disconnect that TryConnectToServerAsync
      // requested completes, the flag is cleared before awaiting so a second Disconnected event
      // cannot start a second connect.
      if (cState == ConnectionState.Disconnected) {
        if (_reconnectAfterDisconnect) {
          _reconnectAfterDisconnect = false;

          // This reconnect uses the server stored in _currentNetworkInfo and the changeCurrent
          // value remembered when the switch was requested.
          await ConnectAsync(true, _reconnectChangeCurrent, false, false);
        }
        else {
          RefreshIpAddress();
        }
      }
      else if (cState == ConnectionState.Connected) {
        RefreshIpAddress();
      }
    }

    /// <summary>
    /// Shows the notification unless it was muted.
    /// </summary>
    /// <param name="key">The key of the notification.</param>
    /// <param name="createNotification">Creates the notification.</param>
    /// <param name="autoClose">if set to <c>true</c> the notification closes itself.</param>
    private void ShowNotification(string key, Func<NotificationBarVM> createNotification, bool autoClose = true) {
      // A key in the muted set suppresses the notification for the life of this view model.
      if (_mutedNotifications.Contains(key)) { return; }

      // The factory result must be an ExceptionNotificationVM; any other bar type makes this cast
      // throw.
      var notification = (ExceptionNotificationVM)createNotification();

      notification.Closed += OnNotificationClosed;

      if (autoClose) {
        // The bar closes itself through StartAutoClose with a value of 5.
        notification.StartAutoClose(5);
      }

      CurrentNotificationVM = notification;
    }

    /// <summary>
    /// Opens the pricing pages.
    /// </summary>
    private void DoBecomePro() {
      ((ITunnelController)BaseWindowVM.PricingPages).Connect();
    }

    /// <summary>
    /// Called when the IP address changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="IpChangedEventArgs" /> instance containing the event data.</param>
    private void OnIpChanged(object sender, IpChangedEventArgs e) {
        // An empty address is ignored, so UpdatingIP stays true until a real address arrives.
        if (e.IPAddress == string.Empty) {
          return;
        }

        UpdatingIP = false;

        // A missing or unknown country code clears both flag and country instead of throwing.
        try {
          CountryFlag = (Uri)ResourceLoader.GetUri(e.CountryCode.ToLower());
          Country = new System.Globalization.RegionInfo(e.CountryCode).NativeName;
        }
        catch {
          CountryFlag = null;
          Country = null;
        }

        IPAddress = e.IPAddress;
    }

    /// <summary>
    /// Fetches the IP address again after a delay.
    /// </summary>
    /// <param name="delay">The delay in milliseconds.</param>
    private void RefreshIpAddress(int delay = 1000) {
      // The fetch runs on a pool thread after the delay, in milliseconds, so the new route can
      // settle; UpdatingIP is set first so the view shows progress at once.
      UpdatingIP = true;

      Task.Run(() => {
        Thread.Sleep(delay);
        Context.IPFetcher.UpdateIP(true, true);
      });
    }

    /// <summary>
    /// Connects to the given server, disconnecting first when needed.
    /// </summary>
    /// <param name="server">The server.</param>
    /// <param name="changeCurrent">if set to <c>true</c> [change current].</param>
    /// <returns></returns>
    public virtual async Task TryConnectToServerAsync(NetworkInfo server, bool changeCurrent) {
      // Setting this field makes GetCurrentServer prefer the given server over
      // Context.Servers.Current from now on, even when changeCurrent is false.
      _currentNetworkInfo = server;

      if (changeCurrent) {
        Context.Servers.Current = server;
      }

      OnSelectedServerChanged();

      if (Context.ConnectManager.ConnectionState == ConnectionState.Disconnected) {
        _reconnectAfterDisconnect = false;

        await ConnectAsync(true, changeCurrent, false, false);
      }
      else {
        // While connected or busy, the switch first disconnects and leaves the actual connect to
        // the Disconnected branch of the state handler.
        _reconnectAfterDisconnect = true;
        _reconnectChangeCurrent = changeCurrent;

        // The changeCurrent argument here is ignored, because a false connect flag only
        // disconnects.
        await ConnectAsync(false, true, false, false);
      }
    }

    /// <summary>
    /// Connects to the current server or disconnects.
    /// </summary>
    /// <param name="connect">if set to <c>true</c> connects; otherwise disconnects.</param>
    /// <param name="changeCurrent">if set to <c>true</c> [change current].</param>
    /// <param name="ignoreBwSpent">if set to <c>true</c> [ignore bw spent].</param>
    /// <param name="ignoreUnlimitedFreeCheck">if set to <c>true</c> [ignore unlimited free check].</param>
    /// <returns></returns>
    public async Task ConnectAsync(bool connect, bool changeCurrent = true, bool ignoreBwSpent = false, bool ignoreUnlimitedFreeCheck = false) {
      if (!connect) {
        await Context.ConnectManager.DisconnectAsync(false);

        return;
      }

      ConnectionState state = Context.ConnectManager.ConnectionState;

      // Connect is refused unless the manager reports Disconnected, so a double click or a connect
      // while disconnecting only logs a warning.
      if (state != ConnectionState.Disconnected) {
        Logger.Warn(string.Format("Connect ignored, connection state is {0}", state));

        return;
      }

      // A refused validation must re-enable the button, since OnConnectDisconnect disabled it
      // before calling.
      if (!ValidateBeforeConnect(ignoreBwSpent, ignoreUnlimitedFreeCheck)) {
        SetCanConnectDisconnect(true);

        return;
      }

      NetworkInfo current = GetCurrentServer();

      // Persisting the id and display name lets SelectedServerDisplayName fall back to them when
      // no current server is known.
      if (changeCurrent) {
        Context.AppSettings.Settings.SelectedServerId = current.Id;
        Context.AppSettings.Settings.SelectedServerDisplayName = current.DisplayName;

        Context.AppSettings.Save();
      }

      bool connected = await Context.ConnectManager.ConnectAsync(current.Host, Context.AppSettings.Settings.VpnProtocol, false, 0, null);

      // On success the button is re-enabled by the ConnectionState setter when the state changes;
      // only a failed attempt needs it here.
      if (!connected) {
        SetCanConnectDisconnect(true);
      }
    }

    /// <summary>
    /// Validates if connected should open the upgrade popup.
    /// </summary>
    /// <returns></returns>
    protected virtual bool ValidateBeforeConnect(bool ignoreBwSpent, bool ignoreUnlimitedFreeCheck) {
      if (IsPlanExpired) {
        ((ITunnelController)BaseWindowVM.PricingPages).Disconnect();
        
        return false;
      }

      return true;
    }

    /// <summary>
    /// Account type
    /// </summary>
    public string AccountType {
      get { return Context.AppSettings.Settings.AccountInfo.ExpirationInfo.AccountType; }
    }

    /// <summary>
    /// Handles the end of the no-data state once.
    /// </summary>
    private void OnNoDataReasonCleared() {
      // This runs at most once per instance; later clears of the no-data state do nothing.
      if (_wasArtificialDisconnected) { return; }

      _wasArtificialDisconnected = true;

      if (IsPlanExpired) {
        ((ITunnelController)BaseWindowVM.PricingPages).Disconnect();
      }

      // IP refresh and re-enabling the command are skipped while the manager is still busy.
      if (!Context.ConnectManager.IsBusy) {
        RefreshIpAddress(0);

        SetCanConnectDisconnect(true);
      }
    }

    /// <summary>
    /// Adds the traffic to the traffic indicator.
    /// </summary>
    /// <param name="bytesIn"></param>
    /// <param name="bytesOut"></param>
    /// <param name="trafficInfo"></param>
    /// <returns></returns>
    protected int UpdateTraffic(int bytesIn, int bytesOut, TrafficInfo trafficInfo = null) {
      // AddBytes returns the running total and the current rate; only the total is returned to
      // callers.
      double bytesPerSecond;

      int total;

      ((Calmedor.ViewModels.TrafficIndicatorVM)TrafficIndicatorVM).AddBytes(bytesIn, bytesOut, out total, out bytesPerSecond);

      Logger.Debug(trafficInfo == null
                       ? $"UpdateTrafficIncoming: Total new DataRate = Bps:{bytesPerSecond} in:{bytesIn}"
                       : $"Update Data Rate Based on TrafficInfo: DataRate = Bps:{bytesPerSecond} in:{bytesIn} trafficCurrentIn:{trafficInfo.CurrentTrafficIn} trafficIncomingAddedLastTime:{trafficInfo.AddedTrafficSinceLastUpdateIn} trafficCurrentOut:{trafficInfo.CurrentTrafficOut} trafficOutAddedLastTime:{trafficInfo.AddedTrafficSinceLastUpdateOut}");

      return total;
    }

    /// <summary>
    /// Called when a notification was closed.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnNotificationClosed(object sender, NotificationClosedEventArgs e) {
      var exceptionNotificationVM = (ExceptionNotificationVM) sender;

      exceptionNotificationVM.Closed -= OnNotificationClosed;

      // Only a close that was not requested mutes the key; an auto or programmatic close lets it
      // show again later.
      if (!e.IsRequested) {
        _mutedNotifications.Add(exceptionNotificationVM.Key);
      }

      // Detaching first means a later close of the same bar cannot run this handler twice.
      CurrentNotificationVM = null;
    }

    protected override void Dispose(bool aDisposing) {
      base.Dispose(aDisposing);

      // Managed cleanup, including the event removals, runs only on an explicit dispose, not from
      // a finalizer.
      if (!aDisposing) { return; }

      // Clearing the bar here also disposes it through the setter.
      CurrentNotificationVM = null;

      Context.ConnectManager.ConnectionStateChanged -= OnConnectManagerOnConnectionStateChanged;
      Context.ConnectManager.ShutdownExited -= OnShutdownExited;
      Context.IPFetcher.IpChanged -= OnIpChanged;
      Context.MessageCenter.MessageUpdated -= OnMessageUpdated;
      ((INotifyCollectionChanged)Context.MessageCenter.Messages).CollectionChanged -= MessageCenter_CollectionChanged;
      Context.SoftEtherVpnUpdater.InstallingChanged -= OnSoftEtherInstallingChanged;
      Context.AppSettings.Settings.UserConfigurationChanged -= OnUserConfigurationChanged;
      Context.AccountDataLoader.AccountDataLoaded -= OnAccountDataLoaded;
      Context.Servers.CurrentServerChanged -= OnSelectedServerChanged;
      Context.AppSettings.Settings.SelectedServerSettingsChanged -= OnSelectedServerSettingsChanged;
      Context.AppSettings.Settings.SettingsChanged -= OnSettingsChanged;
    }

    /// <summary>
    /// Refreshes the shown connection time.
    /// </summary>
    private void OnConnectionTimerTick(object sender, EventArgs e) {
      RaisePropertyChanged(nameof(ConnectionTime));
    }

    /// <summary>
    /// Executes the become pro command.
    /// </summary>
    private void OnBecomePro(object parameter) {
      DoBecomePro();
    }

    /// <summary>
    ///   Executes the connect disconnect command.
    /// </summary>
    private async void OnConnectDisconnect(object parameter) {
      // The button is disabled until the resulting state change or a failed attempt turns it back
      // on.
      SetCanConnectDisconnect(false);

      // The direction is taken from the manager's state at click time: Disconnected means connect,
      // every other state means disconnect.
      await ConnectAsync(Context.ConnectManager.ConnectionState == ConnectionState.Disconnected, true, false, false);
    }
  }
}
