/*
 * Builds and owns the client's services, then reacts to their events. The constructor creates each
 * service in order, sets process-wide HTTP defaults and wires the handlers. Connection-state
 * changes drive a timer that picks the delay passed to AccountDataLoader. Loaded account data is
 * copied into the settings and saved. A session change shows a message and ends the process. The
 * configuration handler pushes settings to the service and starts the RPC hosts the first time it
 * runs. Other code reaches the services through the properties and Get methods, and window dialogs
 * must be supplied through SetWindowDialogs before any handler shows a message.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Sessions.Login;
using App.Busy;
using App.ConnectionEvents;
using App.ConnectionStatus;
using App.Diagnostics;
using App.Eventing;
using App.Firewall;
using App.Installer;
using App.Logging;
using App.Logging.Levels;
using App.Messaging;
using App.Navigation.Context;
using App.Network;
using App.Rpc;
using App.ServerSelection;
using App.Services;
using App.UiDispatch;
using App.Updates;
using App.Version;
using App.VpnClient;
using AppConfiguration;
using CompressedIndex;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.Configuration;
using Calmedor.Localization;
using IpTracking;
using Localization;
using Networks;
using Dns;
using VpnSleepControl;
using WindowDialogs;
using Calmedor.GUI.Core;
using App.Authentication;
using Core.Configuration;
using App.Events;

namespace ClientServices
{
    /// <summary>
    /// Holds one instance of each service and hands it out through read-only properties and Get
    /// methods. Only the window dialogs, the RPC registry and the two connection-timer fields
    /// change after construction.
    /// </summary>
    class ClientApp : IClientServices, IAppVersionInfo
    {
        /// <summary>
        /// Builds every service in the order each one needs the ones before it: settings, web
        /// pages, language, the service channels and controller, the API client, reports, the
        /// connect manager and what watches it, login, account data, servers, messages, the
        /// IP-to-country index, the validators, the driver updater and auto-connect.
        /// </summary>
        public ClientApp()
        {
            // Combines the user's roaming ApplicationData folder with the folder name read from
            // the global configuration.
            appDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Configuration.GlobalConfig.Get("AppDataFolderName"));
            // Takes the file version of the running assembly. The Version constructor throws if
            // that string is not a parsable dotted version, so construction stops here.
            version = new Version(FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);

            // The settings file lives in the app data folder, so the folder must exist first.
            System.IO.Directory.CreateDirectory(GetAppDataFolder());
            // The file name comes from string resource 66, and the current version string is
            // passed along with it.
            appSettings = new SettingsManager(System.IO.Path.Combine(GetAppDataFolder(), ResourceLoader.StringResources.GetString(66)), Version.ToString());
            installerLauncher = new Configuration.Installer.InstallerUriProvider(AppSettings.Settings);
            languageProvider = new LanguageSwitching.LanguageSwitcher();
            serviceInterface = new App.ServiceClient.ServiceConnector();
            windowsService = new ServiceWatcher.ManagedService();
            // These three lines change process-wide System.Net defaults for every later request,
            // not only for the API client. Certificate revocation lists are checked, no default
            // proxy is used, and up to 50 connections are allowed per endpoint.
            System.Net.ServicePointManager.CheckCertificateRevocationList = true;
            System.Net.WebRequest.DefaultWebProxy = null;
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            internetConnectionChecker = new ConnectionMonitoring.ConnectionMonitor();
            // Services given this can only reach fields assigned above them; the fields assigned
            // later are still null at this point.
            clientSession = new ApiClient.HttpApiClient(this);
            // The API's address, its Host header and its certificate pins, from the API host keys.
            clientSession.SetApiEndpoint(new TaggedText(Configuration.GlobalConfig.Get("calmedor.hostname"), Configuration.GlobalConfig.Get("calmedor.hostname"), Configuration.GlobalConfig.Get<string[]>("calmedor.whitelisted_server_certs_hash")));
            // After this call, any session change runs Browser_Closed, which shows a message and
            // exits the process.
            clientSession.AddSessionChanged(Browser_Closed);
            // Runs after SetApiEndpoint, so the log service receives a session that already has
            // its endpoint and pins.
            ServiceInterface.SetClientSession(clientSession);
            serverProbe = new PinnedCertificates.PinnedCertificateClient();
            authenticationService = new Feedback.ReportSender(new HardwareIdentity.MacAddressProvider(ServiceInterface), this);
            connectManager = new VpnClientCore.VpnConnectionManager(this);
            // InterfaceStatusChanged uses these state events to time how long a connection lasted
            // before it dropped.
            ConnectManager.ConnectionStateChanged += InterfaceStatusChanged;
            preventSleepOnActiveVpn = new SleepController(ConnectManager, AppSettings.Settings, ServiceInterface);
            updater = new AppUpdater.UpdateChecker2(this);
            ipFetcher = new ConnectionWatch.ConnectionWatcher(this);
            loginManager = new Sessions.Login.LoginService(clientSession, new MachineIdentity2.MachineIdProvider(ServiceInterface), AppSettings);
            accountDataLoader = new Connectivity.ConnectionMonitor(this);
            // Each connection-info change copies account data into the settings and saves them,
            // through AccountDataLoaded.
            AccountDataLoader.ConnectionInfoChanged += AccountDataLoaded;
            networkTracker = new App.Servers.ServerListViewModel(this, () => ResourceNames.NetworkNode_Automatic.ToString());
            serversPinging = new ServerSelection.ServerListProvider(this);
            messageCenter = new Calmedor.VpnClient.Services.MessageService(this);
            hostResolver = new EntryIndex();
            // The country index loads on a pool thread; look-ups before it ends find nothing.
            System.Threading.Tasks.Task.Run(LoadCountryCsv);
            // The monitor is started and not kept; it ties the connect manager to the firewall
            // status object.
            new VpnConnection.ConnectionMonitor(ConnectManager, InternetConnectionChecker).Start();
            new ConnectionValidation.ConnectionValidator(this, clientSession, serverProbe, authenticationService).SubscribeValidators();
            softEtherVpnUpdater = new App.Vpn.Controllers.VpnConnectController(this);
            // The start-up folder shortcut follows the start-with-Windows setting.
            new AutoStart.AutoStartService(this).Initialize();
            // Last but one, so Settings_Saved finds every service it uses.
            ServiceInterface.AddConfigurationHandler(Settings_Saved);
            // Built after the configuration handler is registered, so it is the only service
            // created after that point.
            autoConnectManager = new AutoConnect.NetworkChangeHandler(this);
        }

        /// <summary>
        /// Typed as object but only ever holds a Stopwatch, which the delay calculation casts back.
        /// It is null until a Connected state follows a Connecting state.
        /// </summary>
        private object servicesConnectedTitleBarNotChangeTimerStopwatch;
        /// <summary>
        /// True from a Connecting state until the next Disconnected state is handled.
        /// </summary>
        private bool servicesConnectedTitleBarNotChange;

        private readonly string appDataFolder;
        /// <summary>
        /// Returns the app data folder path. Settings_Saved passes it on as
        /// the app data folder.
        /// </summary>
        public string GetAppDataFolder()
        {
            return appDataFolder;
        }

        private readonly Version version;
        public Version Version
        {
            get { return version; }
        }

        private readonly IWindowsService windowsService;
        public IWindowsService GetWindowsService()
        {
            return windowsService;
        }

        private readonly IServerSelector autoConnectManager;

        public IServerSelector AutoConnectManager
        {
            get { return autoConnectManager; }
        }

        /// <summary>
        /// Stays null until SetWindowDialogs is called. Browser_Closed dereferences it directly.
        /// </summary>
        private IWindowDialogs windowDialogs;
        public IWindowDialogs GetWindowDialogs()
        {
            return windowDialogs;
        }

        public void SetWindowDialogs(IWindowDialogs value)
        {
            windowDialogs = value;
        }

        private readonly IBusyNotifier softEtherVpnUpdater;

        public IBusyNotifier SoftEtherVpnUpdater
        {
            get { return softEtherVpnUpdater; }
        }

        private readonly IIpFetcher ipFetcher;
        public IIpFetcher IPFetcher
        {
            get { return ipFetcher; }
        }

        private readonly IAppConfiguration appSettings;
        public IAppConfiguration AppSettings
        {
            get { return appSettings; }
        }

        private readonly ILanguageProvider languageProvider;
        public ILanguageProvider GetLocalization()
        {
            return languageProvider;
        }

        private readonly ILogService serviceInterface;
        public ILogService ServiceInterface
        {
            get { return serviceInterface; }
        }

        private readonly IClientSession clientSession;
        public IClientSession GetClientSession()
        {
            return clientSession;
        }

        private readonly IServerProbe serverProbe;
        public IServerProbe GetServerProbe()
        {
            return serverProbe;
        }

        private readonly IAuthenticationService authenticationService;
        public IAuthenticationService GetAuthenticationService()
        {
            return authenticationService;
        }

        private readonly IVpnClient connectManager;
        public IVpnClient ConnectManager
        {
            get { return connectManager; }
        }

        private readonly IFirewallStatus internetConnectionChecker;
        public IFirewallStatus InternetConnectionChecker
        {
            get { return internetConnectionChecker; }
        }

        private readonly IUpdateService updater;

        public IUpdateService Updater
        {
            get { return updater; }
        }

        private readonly INetworkTracker networkTracker;
        public INetworkTracker GetNetworkTracker()
        {
            return networkTracker;
        }

        private readonly INetworkInfoProvider serversPinging;
        public INetworkInfoProvider ServersPinging
        {
            get { return serversPinging; }
        }

        private readonly IInstallerLauncher installerLauncher;
        public IInstallerLauncher GetInstallerLauncher()
        {
            return installerLauncher;
        }

        private readonly ILoginManager loginManager;
        public ILoginManager LoginManager
        {
            get { return loginManager; }
        }

        private readonly IConnectionStatusViewModel accountDataLoader;
        public IConnectionStatusViewModel AccountDataLoader
        {
            get { return accountDataLoader; }
        }

        private readonly IMessageCenter messageCenter;
        public IMessageCenter MessageCenter
        {
            get { return messageCenter; }
        }

        private readonly IHostResolver hostResolver;
        public IHostResolver GetHostResolver()
        {
            return hostResolver;
        }

        private readonly SleepController preventSleepOnActiveVpn;
        private SleepController PreventSleepOnActiveVpn
        {
            get { return preventSleepOnActiveVpn; }
        }

        /// <summary>
        /// Null until the first Settings_Saved call that has a non-null second value. That null
        /// check is what starts the hosts only once.
        /// </summary>
        private ServiceInterfacesManager serviceInterfaces;
        private ServiceInterfacesManager ServiceInterfaces
        {
            get { return serviceInterfaces; }
            set { serviceInterfaces = value; }
        }

        private void InterfaceStatusChanged(object sender, ConnectionStateEventArgs e)
        {
            // A new attempt clears any earlier stopwatch, so each attempt is timed from its own
            // Connected state.
            if (e.GetState() == ConnectionState.Connecting)
            {
                servicesConnectedTitleBarNotChangeTimerStopwatch = null;
                servicesConnectedTitleBarNotChange = true;
            }
            else if (e.GetState() == ConnectionState.Connected)
            {
                // A repeated Connected state does not restart a stopwatch that is already running.
                if (servicesConnectedTitleBarNotChange && servicesConnectedTitleBarNotChangeTimerStopwatch == null)
                    servicesConnectedTitleBarNotChangeTimerStopwatch = Stopwatch.StartNew();
            }

            // Only a Disconnected state that follows a Connecting state continues past here, and
            // clearing the flag limits this to once per attempt.
            if (e.GetState() != ConnectionState.Disconnected || !servicesConnectedTitleBarNotChange)
                return;

            servicesConnectedTitleBarNotChange = false;

            // The delay is 7000 ms minus the connected time, but never below 1000 ms. For example,
            // 2500 ms connected gives 4500 and 8000 ms connected gives 1000. A drop before
            // Connected, with no stopwatch, gives the full 7000.
            long delay = Math.Max(1000L, 7000L - (servicesConnectedTitleBarNotChangeTimerStopwatch == null ? 0L : ((Stopwatch)servicesConnectedTitleBarNotChangeTimerStopwatch).ElapsedMilliseconds));

            AccountDataLoader.SetConnectionState(false, false, (int)delay);
        }

        /// <summary>
        /// Sends the current settings to the service. It is public and is also run on every
        /// Settings_Saved call with a non-null value. Any exception is logged and not rethrown, so
        /// a failure leaves the service on its earlier settings.
        /// </summary>
        public void ApplyServiceInterfaceSettings()
        {
            Settings settings = AppSettings.Settings;
            Calmedor.Common.Logging.ILogger log = LoggerFactory.Get("ApplyServiceInterfaceSettings");
            try
            {
                ServiceSettings r = new ServiceSettings();
                r.AutoConnect = settings.AutoConnectSettings.IsActive;
                r.ClientSettings = AppSettings.GetFilePath();
                r.BindVpn = settings.BindVpn;
                r.AvoidDnsLeaks = settings.AvoidDnsLeaks;
                r.LimitConnectionToVpn = settings.LimitConnectionToVpn;
                r.ReconnectIfConnectionDrops = settings.ReconnectIfConnectionDrops;
                // Null means the service uses no custom MTU, and the saved Mtu is ignored unless
                // UseCustomMtu is set.
                r.VpnAdapterMtu = settings.UseCustomMtu ? settings.Mtu : null;
                r.KillSwitchWhitelist = settings.KillswitchWhitelist;

                FirewallParams fp = new FirewallParams();
                // Each split-tunneling entry may give several paths, and SelectMany flattens them
                // into one list per category.
                fp.WhitelistedApps = settings.SplitTunneling.Whitelisted.SelectMany(e => e.EnumeratePaths()).ToList();
                fp.BlacklistedApps = settings.SplitTunneling.Blacklisted.SelectMany(e => e.EnumeratePaths()).ToList();
                fp.LimitToVpnApps = settings.SplitTunneling.LimitToVpn.SelectMany(e => e.EnumeratePaths()).ToList();

                fp.Mode = settings.SplitTunneling.Mode;
                fp.LimitConnectivityToVpn = settings.SplitTunneling.LimitConnectivityToVpn;
                fp.LimitAppsToVpn = settings.SplitTunneling.LimitAppsToVpn;
                fp.ExcludeIPRanges = settings.SplitTunneling.ExcludeIPRanges;

                r.FirewallParams = fp;

                r.UseFastProxy = settings.UseFastProxy;

                ServiceInterface.GetConfiguration().SetServiceSettings(r);
            }
            catch (Exception e)
            {
                log.Error("Failed to apply service settings.", e);
            }
        }

        private void Browser_Closed(object sender, EventArgs e)
        {
            // Once the user closes the OK box, the process exits with code 0 and no further
            // cleanup runs in this class.
            GetWindowDialogs().ShowMessageBox(ResourceNames.App_APIGoneText, ResourceNames.App_APIGoneTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);

            Environment.Exit(0);
        }

        public void RefreshState()
        {
            // Shuts down the current UI dispatcher rather than refreshing any state held here.
            DispatcherProvider.Current.Shutdown();
        }

        private void Settings_Saved(object sender, ValuePairEventArgs<ConnectionStateInfo> e)
        {
            // With no second value the handler returns before doing anything, so the RPC hosts are
            // not started yet.
            if (e.GetSecond() == null) return;
            // Gives the received object the same folder that holds the settings file.
            e.GetSecond().SetAppDataFolder(GetAppDataFolder());

            // Runs on every call with a non-null value, not just the first one.
            PreventSleepOnActiveVpn.Start();

            ApplyServiceInterfaceSettings();

            // Later calls return here, after the settings have been re-applied.
            if (ServiceInterfaces != null) return;

            // Hosts are created before they are started. The registry is stored first, so it is
            // kept even if creating or starting the hosts throws.
            ServiceInterfaces = new RpcServiceRegistry();
            ServiceInterfaces.CreateHosts();
            ServiceInterfaces.StartHosts();
        }

        private void AccountDataLoaded(object sender, ServerSnapshot e)
        {
            Settings settings = AppSettings.Settings;
            // DisconnectOnExit is set to the opposite of the account's HasLongUsername flag.
            settings.DisconnectOnExit = !e.GetAccount().HasLongUsername;
            settings.BandwidthStats = e.GetBandwidthStats();
            settings.Credentials = e.GetAccount();
            settings.ServerDetails = e.GetLocation();

            // For example, a location without the flag while WireGuard is chosen switches the
            // protocol to Automatic. Any other protocol stays as it is.
            if (!e.GetLocation().HasQuinaryFlag && settings.VpnType == VpnProtocol.WireGuard)
                settings.VpnType = VpnProtocol.Automatic;

            // Writes all of the above changes to the settings file in one save.
            AppSettings.Save();
        }

        /// <summary>
        /// The cast works only because the host resolver was created as an EntryIndex. This runs on
        /// a pool thread started by the constructor, and any exception stays in a Task that nothing
        /// keeps.
        /// </summary>
        void LoadCountryCsv()
        {
            ((EntryIndex)GetHostResolver()).Load(Calmedor.Properties.Resources.IP2LOCATION_COUNTRY_MULTILINGUAL_CSV);
        }
    }
}
