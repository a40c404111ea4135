/*
 * Builds every client service in the constructor and links them through event subscriptions, so
 * most later behaviour runs from event handlers. Construction order matters: the data folder and
 * version come first because the settings file path and settings version use them, and objects
 * that receive `this` can only see fields assigned above them. Connection-state changes time the
 * disconnect and schedule account actions. Service-interface initialization pushes settings to the
 * service and starts hosts once. Account-data loads update and save settings, and an API-gone
 * event shows a message and exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Diagnostics2;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.Configuration;
using Calmedor.Localization;
using PairEvents;
using Validation.Core;
using Validation.Model;

namespace VpnClient
{
  internal class MainApplication : AppHost, AppInfo
  {
    #region members
    /// <summary>
    /// Holds a Stopwatch while a disconnect is being timed, or null; it is typed as object and read
    /// back with an `as Stopwatch` cast.
    /// </summary>
    private object updateTimeElapsedUpdater_;
    /// <summary>
    /// Set on Connected and cleared on Disconnected, so post-connect actions run once per connected
    /// session.
    /// </summary>
    private bool didSend_;
    private readonly string appDataFolder_;
    private readonly Version version_;
    private readonly IConfigStore configStore_;
    private readonly IAutoConnectManager autoConnectManager_;
    private MainWindow mainWindow_;
    private readonly ISoftEtherVpnUpdater softEtherVpnUpdater_;
    private readonly IPublicIpAddressFetcher publicIpAddressFetcher_;
    private readonly SettingsHolder appConfiguration_;
    private readonly ILanguageProvider languageProvider_;
    private readonly IServiceInterfaceManager serviceInterface_;
    private readonly VpnConnection vpnConnection_;
    private readonly SessionStore sessionStore_;
    private readonly ReportingBase notifier_;
    private readonly ConnectManager connectManager_;
    private readonly IInternetConnectionChecker internetConnectionChecker_;
    private readonly IUpdater updater_;
    private readonly IStatusProvider statusProvider_;
    private readonly INetworkSource serversPinging_;
    private readonly NavigationService navigationService_;
    private readonly LoginManager loginManager_;
    private readonly IAccountDataLoader accountDataLoader_;
    private readonly IMessageCenter messageCenter_;
    private readonly IGeoDatabase ipToCountryDatabase_;
    private readonly PreventSleepOnActiveVpn preventSleepOnActiveVpn_;
    /// <summary>
    /// Not readonly: it is created in OnServiceInterfaceInitialized, and its null value marks that
    /// the hosts have not been started yet.
    /// </summary>
    private ServiceInterfacesManager serviceInterfacesManager_;
    #endregion

    public MainApplication()
    {
      this.appDataFolder_ = System.IO.Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), Configuration.GlobalConfig.Get (FileNameKeys.AppDataFolderName));
      // The Version constructor throws if the file version is missing or not in a parsable form,
      // which stops construction here.
      this.version_ = new  Version (FileVersionInfo.GetVersionInfo (Assembly.GetExecutingAssembly ().Location).FileVersion);

      // Must run before PersistentSettings is built, because the settings file lives in this
      // folder; CreateDirectory does nothing if the folder already exists.
      Directory.CreateDirectory (this.GetAppDataFolder());
      this.appConfiguration_ = new PersistentSettings (Path.Combine (this.GetAppDataFolder(), ResourceStrings.Get (66)), this.Version.ToString());
      this.navigationService_ = new SettingsNavigationService (this.AppSettings.Settings);
      this.languageProvider_ = new LanguageProvider();
      this.serviceInterface_ = new ServiceInterfaceManager();
      this.configStore_ = new ConfigStore();
      // These ServicePointManager and WebRequest settings apply to the whole process, so they are
      // set before any of the networking objects below are created.
      ServicePointManager.CheckCertificateRevocationList = true;
      WebRequest.DefaultWebProxy = null;
      ServicePointManager.DefaultConnectionLimit = 50;
      this.internetConnectionChecker_ = new InternetConnectionChecker();
      this.vpnConnection_ = new ServiceVpnConnection (this);
      // Subscribed before the connection is registered with the service interface.
      this.GetVpnConnection().SubscribeApiGone (new EventHandler (this.OnApiGone));
      this.ServiceInterface.RegisterVpnConnection (this.GetVpnConnection());
      this.sessionStore_ = new LocalSessionStore();
      this.notifier_ = new NotificationReporter (new ServiceNotificationSource (this.ServiceInterface), this);
      this.connectManager_ = new BackendConnectManager (this);
      this.ConnectManager.ConnectionStateChanged += this.OnConnectionStateChanged;
      this.preventSleepOnActiveVpn_ = new PreventSleepOnActiveVpn (this.ConnectManager, this.AppSettings.Settings, this.ServiceInterface);
      this.updater_ = new ClientUpdater (this);
      this.publicIpAddressFetcher_ = new PublicIpAddressFetcher (this);
      this.loginManager_ = new ClientLoginManager (this.GetVpnConnection(), new ServiceInterfaceAdapter (this.ServiceInterface), this.AppSettings);
      this.accountDataLoader_ = new AccountDataLoader (this);
      this.AccountDataLoader.SubscribeAccountDataLoaded (new EventHandler<AccountDataEventArgs> (this.OnAccountDataLoaded));
      this.statusProvider_ = new ConnectionStatusProvider (this, () => ResourceNames.NetworkNode_Automatic.ToString());
      this.serversPinging_ = new ServersPinger (this);
      this.messageCenter_ = new MessageCenter (this);
      this.ipToCountryDatabase_ = new IpToCountryDatabase();
      // The constructor does not wait for this load, so the geo database may still be loading
      // while construction continues.
      Task.Run (new Action (this.LoadIpToCountryDatabase));
      new NetworkChangeReconnector (this.ConnectManager, this.InternetConnectionChecker).Start();
      new ValidationMonitor (this, new IEventSourceViewModel[] { this.GetVpnConnection(), this.GetSessionStore(), this.GetNotifier() }).SubscribeValidators();
      // Startup actions run inside the constructor, so softEtherVpnUpdater_ and
      // autoConnectManager_ are still null while they execute.
      new StartupActions (this).Execute();
      this.softEtherVpnUpdater_ = new SoftEtherVpnUpdater (this);
      this.ServiceInterface.SubscribeServiceInterfaceInitialized (new EventHandler<PairEventArgs<IServiceChannel>> (this.OnServiceInterfaceInitialized));
      this.autoConnectManager_ = new AutoConnectManager (this);
    }

    #region properties
    public string GetAppDataFolder() => this.appDataFolder_;

    public Version Version => this.version_;

    public IConfigStore GetConfigStore() => this.configStore_;

    public IAutoConnectManager AutoConnectManager => this.autoConnectManager_;

    public MainWindow GetMainWindow() => this.mainWindow_;

    /// <summary>
    /// The main window must be set before an API-gone event arrives, because OnApiGone casts it and
    /// calls ShowMessageBox on it.
    /// </summary>
    public void SetMainWindow(MainWindow mainWindow)
    {
      this.mainWindow_ = mainWindow;
    }

    public ISoftEtherVpnUpdater SoftEtherVpnUpdater => this.softEtherVpnUpdater_;

    public IPublicIpAddressFetcher IPFetcher => this.publicIpAddressFetcher_;

    public SettingsHolder AppSettings => this.appConfiguration_;

    /// <summary>
    /// Returns the language provider despite the method name.
    /// </summary>
    public ILanguageProvider GetNetworkMonitor() => this.languageProvider_;

    public IServiceInterfaceManager ServiceInterface => this.serviceInterface_;

    public VpnConnection GetVpnConnection() => this.vpnConnection_;

    public SessionStore GetSessionStore() => this.sessionStore_;

    public ReportingBase GetNotifier() => this.notifier_;

    public ConnectManager ConnectManager => this.connectManager_;

    public IInternetConnectionChecker InternetConnectionChecker => this.internetConnectionChecker_;

    public IUpdater Updater => this.updater_;

    public IStatusProvider GetStatusProvider() => this.statusProvider_;

    public INetworkSource ServersPinging => this.serversPinging_;

    public NavigationService GetNavigationService() => this.navigationService_;

    public LoginManager LoginManager => this.loginManager_;

    public IAccountDataLoader AccountDataLoader => this.accountDataLoader_;

    public IMessageCenter MessageCenter => this.messageCenter_;

    public IGeoDatabase GetGeoDatabase() => this.ipToCountryDatabase_;

    private PreventSleepOnActiveVpn PreventSleepOnActiveVpn => this.preventSleepOnActiveVpn_;

    private ServiceInterfacesManager ServiceInterfacesManager
    {
      get { return this.serviceInterfacesManager_; }
      set { this.serviceInterfacesManager_ = value; }
    }
    #endregion

    #region methods

    /// <summary>
    /// Times the gap from the first Disconnecting to Disconnected and waits out the rest of a 7000
    /// ms window, with at least 1000 ms. For example, 2500 ms elapsed gives Max(1000, 4500) = 4500,
    /// while 9000 ms elapsed gives Max(1000, -2000) = 1000.
    /// </summary>
    private void OnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
    {
      var state = e.GetConnectionState();

      if (state == ConnectionState.Connected)
      {
        // Clearing the timer on Connected discards any stopwatch left over from the previous
        // session.
        this.updateTimeElapsedUpdater_ = null;
        this.didSend_ = true;
        return;
      }

      if (state == ConnectionState.Disconnecting)
      {
        // Only the first Disconnecting after a connection starts the timer, so repeated
        // Disconnecting events do not restart it.
        if (this.didSend_ && this.updateTimeElapsedUpdater_ == null)
        {
          this.updateTimeElapsedUpdater_ = Stopwatch.StartNew();
        }
        return;
      }

      // Other states are ignored, and so is a Disconnected that was not preceded by Connected.
      if (state != ConnectionState.Disconnected || !this.didSend_)
      {
        return;
      }

      this.didSend_ = false;

      var stopwatch = this.updateTimeElapsedUpdater_ as Stopwatch;
      // If Disconnected arrives without a Disconnecting first, there is no stopwatch, elapsed is
      // 0, and the delay is the full 7000 ms.
      long elapsed = stopwatch != null ? stopwatch.ElapsedMilliseconds : 0L;
      // The result is always between 1000 and 7000, so the int cast below cannot overflow.
      long delay = Math.Max (1000L, 7000L - elapsed);

      this.AccountDataLoader.HandlePostConnectVpnActions (false, false, (int) delay);
    }

    /// <summary>
    /// Builds one ServiceSettings snapshot from the current settings, including the whole settings
    /// object as JSON, and hands it to the service configuration. Any exception is logged and
    /// swallowed; if it occurs before SetServiceSettings, nothing is sent.
    /// </summary>
    public void ApplyServiceInterfaceSettings()
    {
      Settings settings = this.AppSettings.Settings;
      ILogger logger = (ILogger) LoggerFactory.Get ("Util.Backend ()");

      try
      {
        var serviceSettings = new ServiceSettings();
        serviceSettings.AutoConnect = settings.AutoConnect.IsActive;
        serviceSettings.ClientSettings = this.AppSettings.ToJsonString();
        serviceSettings.BindVpn = settings.BindVpn;
        serviceSettings.LimitConnectionToVpn = settings.LimitConnectionToVpn;
        serviceSettings.ReconnectIfConnectionDrops = settings.ReconnectIfConnectionDrops;
        // A null MTU is sent when custom MTU is off.
        serviceSettings.VpnAdapterMtu = settings.UseCustomMtu ?
          settings.Mtu : (int?) null;
        serviceSettings.KillSwitchWhitelist = settings.KillSwitchWhitelist;

        // Each split-tunnel app can map to several executable paths, and SelectMany flattens them
        // into one list per category.
        var firewallParams = new FirewallParams
        {
          WhitelistedApps = settings.SplitTunnel.WhitelistedApps
            .SelectMany (app => app.GetExecutablePaths ()).ToList ()
        };
        firewallParams.BlacklistedApps = settings.SplitTunnel.BlacklistedApps
          .SelectMany (app => app.GetExecutablePaths ()).ToList ();
        firewallParams.LimitToVpnApps = settings.SplitTunnel.LimitToVpnApps
          .SelectMany (app => app.GetExecutablePaths ()).ToList ();
        firewallParams.Mode = settings.SplitTunnel.Mode;
        firewallParams.LimitConnectivityToVpn = settings.SplitTunnel.LimitConnectivityToVpn;
        firewallParams.LimitAppsToVpn = settings.SplitTunnel.LimitAppsToVpn;
        firewallParams.ExcludeIPRanges = settings.SplitTunnel.ExcludedIpRanges;

        serviceSettings.FirewallParams = firewallParams;
        serviceSettings.UseFastProxy = settings.UseFastProxy;

        this.ServiceInterface.GetConfiguration().SetServiceSettings (serviceSettings);
      }
      catch (Exception exception)
      {
        logger.Error ("Can't get service settings from UserSettings", exception);
      }
    }

    private void OnApiGone(object sender, EventArgs e)
    {
      ((MessageDialogHost) this.GetMainWindow()).ShowMessageBox (ResourceNames.App_APIGoneText, ResourceNames.App_APIGoneTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
      // The process ends with exit code 0 once the message box call returns.
      Environment.Exit (0);
    }

    public void Run()
    {
      ((App) ClientApplication.Current).Run();
    }

    /// <summary>
    /// Runs each time the service interface reports a channel. The data folder, sleep prevention
    /// and service settings are reapplied on every call, but the hosts are created and started only
    /// on the first call with a non-null channel.
    /// </summary>
    private void OnServiceInterfaceInitialized(object sender, PairEventArgs<IServiceChannel> e)
    {
      // An event without a channel is ignored entirely.
      if (e.GetSecond() == null)
      {
        return;
      }

      e.GetSecond().SetAppDataFolder (this.GetAppDataFolder());

      this.PreventSleepOnActiveVpn.Apply();

      this.ApplyServiceInterfaceSettings();

      if (this.ServiceInterfacesManager == null)
      {
        this.ServiceInterfacesManager = new GuiServiceInterfacesManager();
        this.ServiceInterfacesManager.CreateHosts();
        this.ServiceInterfacesManager.StartHosts();
      }
    }

    /// <summary>
    /// Copies the loaded account state into the settings and persists it.
    /// </summary>
    private void OnAccountDataLoaded(object sender, AccountDataEventArgs e)
    {
      Settings settings = this.AppSettings.Settings;

      settings.IsAccountDisabled = !e.GetAccountDetails().IsEnabled;
      settings.SettingsData = e.GetSettingsData();
      settings.AccountDetails = e.GetAccountDetails();
      settings.AccountInfo = e.GetAccountInfo();

      // Accounts without full access cannot keep IPsec selected, so the protocol falls back to
      // Automatic before saving.
      if (!e.GetAccountInfo().HasFullAccess && settings.VpnProtocol == VpnProtocol.IPsec)
      {
        settings.VpnProtocol = VpnProtocol.Automatic;
      }

      this.AppSettings.Save();
    }

    /// <summary>
    /// The cast to the concrete type succeeds because the constructor assigns an
    /// IpToCountryDatabase to this field.
    /// </summary>
    private void LoadIpToCountryDatabase()
    {
      ((IpToCountryDatabase) this.GetGeoDatabase()).Load (Calmedor.Properties.Resources.IP2LOCATION_COUNTRY_MULTILINGUAL_CSV);
    }
    #endregion
  }
}
