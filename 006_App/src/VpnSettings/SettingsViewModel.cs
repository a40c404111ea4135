/*
 * Backs the settings page: it edits a separate copy of the app preferences, obtained from the live
 * settings with GetAppSettings, and folds that copy back into the live settings when the page is
 * disposed. Assigning Settings drives most of the page. It rewires the change handler, splits the
 * enabled protocols into available and fallback lists, selects the current protocol and rebuilds
 * the kill-switch, split-tunnelling, stealth-guard and auto-connect view models. Commands move
 * protocols between those lists and reorder them until SaveSettings cleans and writes them back.
 * Event handlers keep account, traffic and update details current until Dispose unsubscribes them.
 */
using App.AutoConnect;
using App.Branding;
using App.ConnectionLog;
using App.ContactSupport;
using App.KillSwitch;
using App.Navigation;
using App.Servers;
using App.UiDispatch;
using App.Version;
using EnumBinding;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.GUI;
using Calmedor.Common.Localization;
using Calmedor.Common.Logging;
using Calmedor.Localization;
using Calmedor.Configuration;
using Calmedor.ViewModels.Settings;
using KillSwitch;
using Ranges;
using ResourceLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using VpnApp.Theme.Contracts.SettingsPage;
using Navigation.Base;
using AutoConnectionViewModel = Calmedor.ViewModels.Settings.AutoConnectionVM;
using SplitTunnelingSettingsVM = App.SplitTunneling.IFirewallSettings;
using SplitTunnelingViewModel = Calmedor.ViewModels.Settings.KillSwitch.SplitTunnelingVM;
using StealthGuardSettings = App.Firewall.IFirewallSettings;
using StealthGuardSettingsViewModel = Calmedor.ViewModels.Settings.StealthGuardSettingsVM;

namespace VpnSettings
{
    /// <summary>
    /// Subclasses supply the tab list and may react to tab switches; everything else, including the
    /// save on Dispose, is shared here.
    /// </summary>
    internal abstract class SettingsViewModel : BackCommandViewModel
    {

        #region Fields

        private readonly ILogger _logger = LoggerFactory.Get("SettingsVM");

        private string _version;
        private bool _isUpdateAvailable;
        private bool _settingsSaved;
        /// <summary>
        /// The edited copy, never the live settings object; every binding on the page writes here,
        /// and SaveSettings copies it into the live settings.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Both lists hold the same view-model instances as _vpnProtocols; they are replaced
        /// wholesale each time Settings is assigned.
        /// </summary>
        private ObservableCollection<IVpnProtocolVM> _availableProtocols;
        private ObservableCollection<IVpnProtocolVM> _fallbackProtocols;
        private IVpnProtocolVM _selectedProtocol;
        private CultureInfo _selectedLanguage;
        private int _selectedTab;
        private int _selectedSettingsTab;
        private int _selectedKillSwitchTab;
        private int _selectedProtocolTab;
        private int _selectedSupportTab;
        private int _selectedSplitTunnelingTab;
        private int _openVpnMinPort;
        private int _openVpnMaxPort;
        private SplitTunnelingSettingsVM _splitTunnelingVM;
        private IKillSwitch _killSwitchScriptsVM;
        private StealthGuardSettings _stealthGuardSettingsVM;
        private IAutoConnectionVM _autoConnectionVM;

        private readonly INavigationCommands _navigationVM;
        private readonly ILogSession _connectionLogVM;
        private readonly ISupportTicket _contactSupportVM;
        /// <summary>
        /// Built once in the constructor and never rebuilt, so a Settings reset keeps the same
        /// protocol view models; Dispose disposes each of them.
        /// </summary>
        private readonly IList<IVpnProtocolVM> _vpnProtocols;

        private readonly ICommand _commandCheckForUpdates;
        private readonly ICommand _commandTermsOfService;
        private readonly ICommand _commandPrivacyPolicy;
        private readonly ICommand _commandTrademarks;
        private readonly ICommand _commandLogout;
        private readonly ICommand _commandMoveProtocolToFallback;
        private readonly ICommand _commandRemoveProtocolFromFallback;
        private readonly ICommand _commandFallbackUp;
        private readonly ICommand _commandFallbackDown;
        private readonly ICommand _commandRestoreDefaultFallback;
        private readonly ICommand _commandResetSettings;
        private readonly ICommand _commandChromeExtension;
        private readonly ICommand _commandFirefoxExtension;

        #endregion

        #region Constructor

        /// <summary>
        /// The page edits a copy of the preferences (Settings), which leaving the page saves; it
        /// follows account and updater changes until it is disposed.
        /// </summary>
        protected SettingsViewModel(App.Shell.INavigationService navigation, ILogSession connectionLogVM) : base(navigation)
        {
            this._connectionLogVM = connectionLogVM;
            this._navigationVM = new Calmedor.ViewModels.NavigationVM(navigation);
            this._contactSupportVM = new ContactSupport.ContactSupportViewModel(this.Context);
            // Wraps every protocol the connect manager reports, enabled or not; the enabled flag
            // is checked later when the lists are built and when a protocol is picked.
            this._vpnProtocols = this.Context.ConnectManager.GetAvailableProtocols()
                .Select(p => (IVpnProtocolVM)new VpnProtocolSettings.VpnProtocolViewModel(p, navigation)).ToList();
            this._version = this.Context.Version.ToString();
            this._isUpdateAvailable = this.Context.Updater.UpdateAvailable;
            // Null when no XAML language has the stored two-letter code; the field is then left
            // without a selection.
            this._selectedLanguage = XamlLocalization.Languages.FirstOrDefault(l => l.Name == this.Context.AppSettings.Settings.LanguageCodeTwoLetter);
            this._commandLogout = new App.Commands.RelayCommand(o => this.BaseWindowVM.Logout());
            // Passes the edited copy, not the live settings, to the update check.
            this._commandCheckForUpdates = new App.Commands.RelayCommand(async o => await this.Context.Updater.CheckForUpdatesAsync(true, this.Settings));
            this._commandTermsOfService = new App.Commands.RelayCommand(o => this.Context.GetInstallerLauncher().Install(App.Installer.InstallOptions.TermsOfService));
            this._commandPrivacyPolicy = new App.Commands.RelayCommand(o => this.Context.GetInstallerLauncher().Install(App.Installer.InstallOptions.PrivacyPolicy));
            this._commandTrademarks = new App.Commands.RelayCommand(o => this.Context.GetWindowDialogs().ShowMessageBox(ResourceNames.Trademarks_Text, ResourceNames.Common_Trademarks, MessageBoxButton.OK, MessageBoxImage.Asterisk));
            this._commandMoveProtocolToFallback = new App.Commands.RelayCommand(this.MoveProtocolToFallback);
            this._commandRemoveProtocolFromFallback = new App.Commands.RelayCommand(this.RemoveProtocolFromFallback);
            // The bound parameter must be an IVpnProtocolVM; a parameter of any other type makes
            // this cast throw.
            this._commandFallbackUp = new App.Commands.RelayCommand(o => this.MoveFallback((IVpnProtocolVM)o, -1));
            this._commandFallbackDown = new App.Commands.RelayCommand(o => this.MoveFallback((IVpnProtocolVM)o, 1));
            this._commandRestoreDefaultFallback = new App.Commands.RelayCommand(this.RestoreDefaultFallback);
            this._commandResetSettings = new App.Commands.RelayCommand(this.ResetSettings);
            this._commandChromeExtension = new App.Commands.RelayCommand(o => this.Context.GetInstallerLauncher().Install(App.Installer.InstallOptions.ChromeExtension));
            this._commandFirefoxExtension = new App.Commands.RelayCommand(o => this.Context.GetInstallerLauncher().Install(App.Installer.InstallOptions.FirefoxExtension));

            // Assigned after all commands exist because the Settings setter builds the protocol
            // lists and child view models. On this first assignment no earlier copy exists, so the
            // app-icon refresh is skipped.
            this.Settings = this.Context.AppSettings.Settings.GetAppSettings();

            // These three subscriptions are paired with removals in Dispose; a subclass that
            // overrides ApiOnUserInfoChanged still gets the same delegate removed.
            this.Context.AppSettings.Settings.AddUserInfoChanged(this.ApiOnUserInfoChanged);
            this.Context.Updater.BusyChanged += this.OnUpdaterBusyChanged;
            DispatcherProvider.Current.ShutdownStarted += this.OnShutdownStarted;
            // Not awaited; the port range arrives later, and OpenVpnMinPort and OpenVpnMaxPort
            // read zero until then.
            this.LoadOpenVpnPortRangeAsync();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Indices into this list, hidden tabs included, are what SelectedTab holds.
        /// </summary>
        protected abstract List<SettingsTabItem> Tabs { get; }

        public bool ShowAdvancedSettings
        {
            get => this.Settings.ShowAdvancedSettings;
            set
            {
                // Raised by hand because the value lives on the Settings copy, not in a field
                // SetProperty could compare.
                this.Settings.ShowAdvancedSettings = value;
                this.RaisePropertyChanged(nameof(this.ShowAdvancedSettings));
            }
        }

        public bool ShowSettingsForWindows8OrGreater => OSVersionHelper.IsWindows8OrGreater;

        public INavigationCommands NavigationVM => this._navigationVM;

        public ILogSession ConnectionLogVM => this._connectionLogVM;

        public string Username => this.Context.AppSettings.Settings.Username;

        /// <summary>
        /// The cast fails at run time if MainFormVM.AccountType holds anything but a string or
        /// null.
        /// </summary>
        public string AccountType => (string)this.BaseWindowVM.MainFormVM.AccountType;

        /// <summary>
        /// Each read builds a fresh value list from the enum, so bindings get a new sequence every
        /// time they ask.
        /// </summary>
        public IEnumerable AvailableServerIpVersions => new EnumValuesExtension(typeof(ServerIpVersionType)).ProvideValue();

        public IEnumerable AvailableOpenVpnAdapters => new EnumValuesExtension(typeof(OpenVpnAdapter)).ProvideValue();

        public IEnumerable AvailableOpenVpnProtocols => new EnumValuesExtension(typeof(OpenVpnProtocol)).ProvideValue();

        public IEnumerable AvailableBestLocationModes => new EnumValuesExtension(typeof(BestLocationMode)).ProvideValue();

        public string AppName => Configuration.GlobalConfig.Get("calmedor.name");

        public string Copyright => (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()).Copyright;

        public StealthGuardSettings StealthGuardSettingsVM
        {
            get => this._stealthGuardSettingsVM;
            private set => this._stealthGuardSettingsVM = value;
        }

        public SplitTunnelingSettingsVM SplitTunnelingVM
        {
            get => this._splitTunnelingVM;
            private set
            {
                // A null value throws before any handler is touched, so the field is only ever
                // null before the first Settings assignment.
                if (value is null)
                {
                    throw new ArgumentNullException(StringResources.GetString(7900));
                }

                // Reassigning the same instance does nothing; a new instance moves the
                // PropertyChanged subscription from the old object to the new one so only one is
                // ever listened to.
                if (!Equals(value, this._splitTunnelingVM))
                {
                    if (this._splitTunnelingVM != null)
                    {
                        this._splitTunnelingVM.PropertyChanged -= this.OnSplitTunnelingPropertyChanged;
                    }

                    this._splitTunnelingVM = value;

                    if (this._splitTunnelingVM != null)
                    {
                        this._splitTunnelingVM.PropertyChanged += this.OnSplitTunnelingPropertyChanged;
                    }

                    this.RaisePropertyChanged(nameof(this.SplitTunnelingVM));
                    // Raised a second time with an empty name after the named notification.
                    this.RaisePropertyChanged("");
                }
            }
        }

        public IKillSwitch KillSwitchScriptsVM
        {
            get => this._killSwitchScriptsVM;
            private set => this._killSwitchScriptsVM = value;
        }

        public ISupportTicket ContactSupportVM => this._contactSupportVM;

        public IAutoConnectionVM AutoConnectionVM
        {
            get => this._autoConnectionVM;
            private set => this._autoConnectionVM = value;
        }

        public string KillSwitchWhitelistRaw
        {
            // Shows one entry per line; an empty whitelist reads as an empty string.
            get => string.Join(Environment.NewLine, this.Settings.KillswitchWhitelist);
            // Only the newline sequence splits entries, so blank lines and stray spaces survive
            // here, e.g. "a", an empty entry and " b" from three lines; SaveSettings later drops
            // the blank entry and trims the rest.
            set => this.Settings.KillswitchWhitelist = string.IsNullOrWhiteSpace(value)
                    ? new string[0]
                    : value.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        public int OpenVpnMinPort
        {
            get => this._openVpnMinPort;
            private set
            {
                // Only LoadOpenVpnPortRangeAsync sets this, once the range has been fetched.
                this.SetProperty(ref this._openVpnMinPort, value);
            }
        }

        public int OpenVpnMaxPort
        {
            get => this._openVpnMaxPort;
            private set
            {
                this.SetProperty(ref this._openVpnMaxPort, value);
            }
        }

        public string UserTraffic
        {
            get
            {
                // Read from the main form's traffic indicator, not from settings, so it changes
                // only when ApiOnUserInfoChanged raises it.
                var result = this.BaseWindowVM.MainFormVM.TrafficIndicatorVM.ShortProgressText;
                return string.IsNullOrEmpty(result)
                    ? "-"
                    : result;
            }
        }

        public string AccountExpirationDate => this.Context.AppSettings.Settings.ServerDetails.Plan.Expiration.ToShortDateString();

        public string Version
        {
            get => this._version;
            private set => this._version = value;
        }

        public bool UpdateAvailable
        {
            // In the designer this always reads true, whatever the updater says.
            get => DesignModeDetector.IsDesignMode || this._isUpdateAvailable;
            private set => this.SetProperty(ref this._isUpdateAvailable, value);
        }

        public AppSettings Settings
        {
            get => this._settings;
            private set
            {
                if (value is null)
                {
                    throw new ArgumentNullException(StringResources.GetString(7900));
                }

                if (!Equals(value, this._settings))
                {
                    // Recorded before the swap so that the first assignment, from the constructor,
                    // can be told apart from a reset.
                    var hadSettings = this._settings != null;

                    if (this._settings != null)
                    {
                        this._settings.Changed -= this.OnSettingsChanged;
                    }

                    this._settings = value;

                    // Subscribed before the lists are rebuilt so that later edits to the new copy
                    // refresh the app icon.
                    this._settings.Changed += this.OnSettingsChanged;

                    // On a replacement such as ResetSettings the icon is refreshed at once, since
                    // the new copy may differ and no Changed event has fired yet.
                    if (hadSettings)
                    {
                        this.OnSettingsChanged(this, EventArgs.Empty);
                    }

                    // Fresh collections rather than cleared ones, so bindings are handed new
                    // objects through SetProperty.
                    this.AvailableProtocols = new ObservableCollection<IVpnProtocolVM>();
                    this.FallbackProtocols = new ObservableCollection<IVpnProtocolVM>();

                    // The first protocol is skipped, so it never appears in either the available
                    // list or the fallback list. Each enabled protocol goes into exactly one of
                    // the two lists; the fallback list takes the order it was saved in.
                    foreach (var protocol in this.VpnProtocols.Skip(1).Where(p => p.Enable).OrderBy(p => this.Settings.CustomFallback.ToList().IndexOf(p.Protocol)))
                    {
                        // Example: protocols A, B, C and D, all enabled, and CustomFallback
                        // enumerating D then B. A is skipped; C is absent and gets index -1, so it
                        // sorts first; D gets 0 and B gets 1. Available becomes C; fallback
                        // becomes D, B.
                        if (this.Settings.CustomFallback.Contains(protocol.Protocol))
                        {
                            this.FallbackProtocols.Add(protocol);
                        }
                        else
                        {
                            this.AvailableProtocols.Add(protocol);
                        }
                    }

                    // Searches the full list, the first protocol included; First throws if no
                    // protocol matches Settings.VpnType.
                    this.SelectedProtocol = this.VpnProtocols
                        .First(e => e.Protocol == this.Settings.VpnType);

                    // The kill-switch view model works on the copy's CustomScripts together with
                    // the app's config store.
                    this.KillSwitchScriptsVM = new KillSwitchViewModel(this.Settings.CustomScripts, this.Context.AppSettings.GetConfigStore());

                    // The split-tunnelling and stealth-guard view models are both built on the
                    // same SplitTunneling object of the copy, so an edit through either is seen by
                    // the other.
                    this.SplitTunnelingVM = new SplitTunnelingViewModel(this.Context.GetWindowDialogs(), this.Settings.SplitTunneling);
                    this.StealthGuardSettingsVM = new StealthGuardSettingsViewModel(this.Context.GetWindowDialogs(), this.Settings.SplitTunneling);
                    this.AutoConnectionVM = new AutoConnectionViewModel(this.Settings.AutoConnectSettings);

                    // Two further names are raised after the child view models are rebuilt.
                    this.RaisePropertyChanged(StringResources.GetString(8204));
                    this.RaisePropertyChanged(StringResources.GetString(8224));
                }
            }
        }

        public IList<IVpnProtocolVM> VpnProtocols => this._vpnProtocols;

        public ObservableCollection<IVpnProtocolVM> AvailableProtocols
        {
            get => this._availableProtocols;
            private set => this.SetProperty(ref this._availableProtocols, value);
        }

        public ObservableCollection<IVpnProtocolVM> FallbackProtocols
        {
            get => this._fallbackProtocols;
            private set => this.SetProperty(ref this._fallbackProtocols, value);
        }

        public IVpnProtocolVM SelectedProtocol
        {
            get => this._selectedProtocol;
            set
            {
                // Re-selecting the current protocol does nothing. The value must not be null,
                // since value.Enable is read.
                if (!Equals(value, this._selectedProtocol))
                {
                    var previous = this._selectedProtocol;

                    this._selectedProtocol = value;
                    this.RaisePropertyChanged(StringResources.GetString(8350));

                    // Only an enabled protocol is written to the copy's VpnType; a disabled choice
                    // never reaches Settings.
                    if (value.Enable)
                    {
                        this.Settings.VpnType = value.Protocol;
                    }
                    else
                    {
                        // The disabled choice stays in the field until the dispatcher runs this,
                        // after the current setter call has returned; then the previous protocol
                        // is put back and the change raised again.
                        DispatcherProvider.Current.BeginInvoke(new Action(() =>
                        {
                            this._selectedProtocol = previous;
                            this.RaisePropertyChanged(StringResources.GetString(8350));
                        }));
                    }
                }
            }
        }

        public IEnumerable<CultureInfo> Languages => XamlLocalization.Languages.OrderBy(e => e.NativeName);

        public CultureInfo SelectedLanguage
        {
            get => this._selectedLanguage;
            set
            {
                // Takes effect in the UI at once rather than on save: the copy's language code is
                // set and the localization switched immediately. A null value throws at
                // value.Name.
                this._selectedLanguage = value;

                this.Settings.LanguageCodeTwoLetter = value.Name;

                this.Context.GetLocalization().SetLanguage(this.Settings.LanguageCodeTwoLetter);
            }
        }

        /// <summary>
        /// Both account flags read the live settings, not the edited copy, so they follow server
        /// updates rather than edits on the page.
        /// </summary>
        public bool IsNotFreeTrial => !this.Context.AppSettings.Settings.Credentials.HasLongUsername;

        public bool UserHasUnlimitedTraffic => !this.Context.AppSettings.Settings.ServerDetails.HasTertiaryFlag;

        #region Commands

        public ICommand CommandCheckForUpdates => this._commandCheckForUpdates;

        public ICommand CommandTermsOfService => this._commandTermsOfService;

        public ICommand CommandPrivacyPolicy => this._commandPrivacyPolicy;

        public ICommand CommandTrademarks => this._commandTrademarks;

        public ICommand CommandLogout => this._commandLogout;

        public ICommand CommandMoveProtocolToFallback => this._commandMoveProtocolToFallback;

        public ICommand CommandRemoveProtocolFromFallback => this._commandRemoveProtocolFromFallback;

        public ICommand CommandFallbackUp => this._commandFallbackUp;

        public ICommand CommandFallbackDown => this._commandFallbackDown;

        public ICommand CommandRestoreDefaultFallback => this._commandRestoreDefaultFallback;

        public ICommand CommandResetSettings => this._commandResetSettings;

        public ICommand CommandChromeExtension => this._commandChromeExtension;

        public ICommand CommandFirefoxExtension => this._commandFirefoxExtension;

        #endregion

        #region Selected Tab

        /// <summary>
        /// Gets or sets the index of the selected settings tab.
        /// </summary>
        /// <value>
        /// The index of the active settings tab.
        /// </value>
        public int SelectedTab
        {
            get => this._selectedTab;
            set => this.SetProperty(ref this._selectedTab, value);
        }

        public void ChangeSelectedTab(SettingsTab e)
        {
            // Matches only visible tabs, and the index counts hidden tabs too. Example: General, a
            // hidden Lab and Support; asking for Support gives 2, and asking for Lab finds
            // nothing.
            var i = this.Tabs.FindIndex(v => v.GetTab() == e && v.IsVisible);

            // When no visible tab matches, the current tab stays selected.
            if (i >= 0)
            {
                this.SelectedTab = i;
            }

            // The hook runs whether or not the tab was found.
            this.OnSelectedTabInternalChanged(e);
        }

        /// <summary>
        /// Gets or sets the index of the selected settings tab.
        /// </summary>
        /// <value>
        /// The index of the active settings tab.
        /// </value>
        public int SelectedSettingsTab
        {
            get => this._selectedSettingsTab;
            set => this.SetProperty(ref this._selectedSettingsTab, value);
        }

        /// <summary>
        /// Gets or sets the index of the selected kill switch tab.
        /// </summary>
        /// <value>
        /// The index of the active kill switch tab.
        /// </value>
        public int SelectedKillSwitchTab
        {
            get => this._selectedKillSwitchTab;
            set => this.SetProperty(ref this._selectedKillSwitchTab, value);
        }

        /// <summary>
        /// Gets or sets the index of the selected protocol tab.
        /// </summary>
        /// <value>
        /// The index of the active protocol tab.
        /// </value>
        public int SelectedProtocolTab
        {
            get => this._selectedProtocolTab;
            set => this.SetProperty(ref this._selectedProtocolTab, value);
        }

        /// <summary>
        /// Gets or sets the index of the selected split-tunneling tab.
        /// </summary>
        /// <value>
        /// The index of the active split-tunneling tab.
        /// </value>
        public int SelectedSplitTunnelingTab
        {
            get => this._selectedSplitTunnelingTab;
            set => this.SetProperty(ref this._selectedSplitTunnelingTab, value);
        }

        /// <summary>
        /// Gets or sets the index of the selected support tab.
        /// </summary>
        /// <value>
        /// The index of the active support tab.
        /// </value>
        public int SelectedSupportTab
        {
            get => this._selectedSupportTab;
            set => this.SetProperty(ref this._selectedSupportTab, value);
        }

        #endregion

        /// <summary>
        /// The cast holds because the Settings setter is the only code that assigns
        /// SplitTunnelingVM, and it always builds this type. OnSplitTunnelingPropertyChanged raises
        /// a notification on Mode changes so this can be re-read.
        /// </summary>
        public bool CanLimitConnectionToVpn => ((SplitTunnelingViewModel)this.SplitTunnelingVM).Mode == SplitTunnelMode.None;

        #endregion

        #region Methods

        /// <summary>
        /// Empty here; subclasses override it to react to ChangeSelectedTab.
        /// </summary>
        protected virtual void OnSelectedTabInternalChanged(SettingsTab e)
        {
        }

        private async Task LoadOpenVpnPortRangeAsync()
        {
            // The range lookup runs on a worker thread; the rest continues after the await.
            var result = await Task.Run(this.GetOpenVpnPortRange);

            this.OpenVpnMinPort = result.Min;
            this.OpenVpnMaxPort = result.Max;

            var openVpnSettings = this.Settings.OpenVpnSettings;

            // A port outside the range is pulled to the range's minimum. Example: range 3000–3100
            // and port 443 gives 3000; 3050 is kept. Both bounds count as inside.
            if (openVpnSettings.Port > result.Max || openVpnSettings.Port < result.Min)
            {
                this._logger.Debug(string.Format(StringResources.GetString(22348), openVpnSettings.Port, result.Min));
                openVpnSettings.Port = result.Min;
            }
        }

        protected override void OnCommandBack()
        {
            // Only switches pages; the save happens when the page is disposed.
            this.BaseWindowVM.ShowMainPage(false, false);
        }

        protected virtual void ApiOnUserInfoChanged(object s, ServerDetails e)
        {
            // The four properties that depend on server account details are refreshed together
            // whenever user info changes.
            this.RaisePropertyChanged(nameof(this.UserTraffic));
            this.RaisePropertyChanged(nameof(this.UserHasUnlimitedTraffic));
            this.RaisePropertyChanged(nameof(this.AccountType));
            this.RaisePropertyChanged(nameof(this.IsNotFreeTrial));
        }

        private void OnUpdaterBusyChanged(object s, EventArgs e)
        {
            // Each busy change rebuilds the version text from scratch, so the suffix never
            // repeats. Before the first change, Version holds the bare version set in the
            // constructor.
            var version = this.Context.Version.ToString();

            // The result is the version, two spaces, then the update text in parentheses.
            this.Version = version
                    + string.Format("  ({0})", this.Context.Updater.UpdateAvailable
                        ? ResourceNames.SettingsWindow_UpdateAvailable
                        : ResourceNames.SettingsWindow_NoUpdateAvailable);

            // Raised through SetProperty, so bindings see the new value only when it differs from
            // the cached one.
            this.UpdateAvailable = this.Context.Updater.UpdateAvailable;
        }

        private void SaveSettings()
        {
            // The fallback list is written back in its current on-screen order, which the Settings
            // setter reads again on the next build.
            this.Settings.CustomFallback = new HashSet<VpnProtocol>(this.FallbackProtocols.Select(p => p.Protocol));

            // Blank or whitespace DNS entries are turned into null first so that the shifting and
            // parsing below only see real values or null.
            if (string.IsNullOrWhiteSpace(this.Settings.Dns))
            {
                this.Settings.Dns = null;
            }

            if (string.IsNullOrWhiteSpace(this.Settings.Dns2))
            {
                this.Settings.Dns2 = null;
            }

            if (string.IsNullOrWhiteSpace(this.Settings.DnsIPv6))
            {
                this.Settings.DnsIPv6 = null;
            }

            if (string.IsNullOrWhiteSpace(this.Settings.Dns2IPv6))
            {
                this.Settings.Dns2IPv6 = null;
            }

            // A secondary server without a primary is promoted. Example: Dns blank and Dns2 set
            // gives Dns holding that server and Dns2 null. The IPv6 pair is handled the same way
            // below.
            if (this.Settings.Dns == null && this.Settings.Dns2 != null)
            {
                this.Settings.Dns = this.Settings.Dns2;
                this.Settings.Dns2 = null;
            }

            if (this.Settings.DnsIPv6 == null && this.Settings.Dns2IPv6 != null)
            {
                this.Settings.DnsIPv6 = this.Settings.Dns2IPv6;
                this.Settings.Dns2IPv6 = null;
            }

            IPAddress ipv4Addr = null, ipv4Addr2 = null;
            // The single & makes both parses run even when the first fails, so both out variables
            // are always assigned.
            var ipv4Valid = NetworkHelper.ParseIP(this.Settings.Dns, out ipv4Addr, AddressFamily.InterNetwork, true)
                          & NetworkHelper.ParseIP(this.Settings.Dns2, out ipv4Addr2, AddressFamily.InterNetwork, false);

            if (ipv4Valid)
            {
                // A secondary equal to the primary is dropped. Equals on a null secondary returns
                // false, so a missing one stays null.
                if (ipv4Addr.Equals(ipv4Addr2))
                {
                    ipv4Addr2 = null;
                }

                // Parsed addresses replace the typed text, so the saved form is the address's own
                // string form.
                this.Settings.Dns = ipv4Addr.ToString();
                this.Settings.Dns2 = ipv4Addr2?.ToString();
            }

            IPAddress ipv6Addr = null, ipv6Addr2 = null;
            var ipv6Valid = NetworkHelper.ParseIP(this.Settings.DnsIPv6, out ipv6Addr, AddressFamily.InterNetworkV6, true)
                          & NetworkHelper.ParseIP(this.Settings.Dns2IPv6, out ipv6Addr2, AddressFamily.InterNetworkV6, false);

            if (ipv6Valid)
            {
                if (ipv6Addr.Equals(ipv6Addr2))
                {
                    ipv6Addr2 = null;
                }

                this.Settings.DnsIPv6 = ipv6Addr.ToString();
                this.Settings.Dns2IPv6 = ipv6Addr2?.ToString();
            }

            // Custom DNS stays on only when both the IPv4 and the IPv6 pair parse; if either
            // fails, it is switched off and the user is told.
            if (!(ipv4Valid & ipv6Valid) && this.Settings.UseCustomDns)
            {
                this.Settings.UseCustomDns = false;
                this.ShowNotice(ResourceNames.Msg_CustomDNSDisabled);
            }

            // Blank entries are removed and the rest trimmed. Example: "a", an empty entry and "
            // b" become "a" and "b".
            this.Settings.KillswitchWhitelist = this.Settings.KillswitchWhitelist
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()).ToArray();

            var settings = this.Context.AppSettings.Settings;
            // A confirmed script's new hash is stored even when nothing else changed.
            var storedHashes = settings.ProtectedCredentials;
            ((KillSwitchViewModel)this.KillSwitchScriptsVM).ApplyKillSwitches();

            // Nothing else is applied, raised or written when the edited copy matches the live
            // settings. The early return also skips the split-tunnelling notice.
            if (settings.IsSameAs(this.Settings))
            {
                // The earlier reference to ProtectedCredentials is compared with the current one;
                // a different reference means ApplyKillSwitches replaced it, and only then is the
                // store saved.
                this._logger.Debug(StringResources.GetString(8808));
                if (settings.ProtectedCredentials != storedHashes)
                    this.Context.AppSettings.Save();
                return;
            }

            // Reached only when something differs, so this notice appears only on a real change.
            var splitTunneling = this.Settings.SplitTunneling;

            // Both limit flags are checked only while a split-tunnelling mode is active.
            if (splitTunneling.Mode != SplitTunnelMode.None
                && (splitTunneling.LimitConnectivityToVpn || splitTunneling.LimitAppsToVpn))
            {
                this.ShowNotice(ResourceNames.Msg_SplitTunnelWillBeIgnored);
            }

            // Computed before CopyFrom, because afterwards the live settings would already hold
            // the new language and this would always be false.
            var languageChanged = settings.LanguageCodeTwoLetter != this.Settings.LanguageCodeTwoLetter;

            // Also compared before the copy. These are the fields whose change raises the live
            // settings' Changed event. The whitelists are compared as joined text, so equal
            // entries in equal order count as unchanged.
            var serviceSettingsChanged = settings.Dns != this.Settings.Dns
                                || settings.Dns2 != this.Settings.Dns2
                                || settings.DnsIPv6 != this.Settings.DnsIPv6
                                || settings.Dns2IPv6 != this.Settings.Dns2IPv6
                                || settings.LimitConnectionToVpn != this.Settings.LimitConnectionToVpn
                                || string.Join(Environment.NewLine, settings.KillswitchWhitelist) != string.Join(Environment.NewLine, this.Settings.KillswitchWhitelist)
                                || settings.UseFastProxy != this.Settings.UseFastProxy
                                || settings.SplitTunneling.Mode != this.Settings.SplitTunneling.Mode;

            // Order matters from here on: the live settings take the edited values first, and only
            // then is the account data reloaded, listeners notified, the service updated and the
            // settings saved.
            settings.CopyFrom(this.Settings);

            if (languageChanged)
            {
                // Only a language change reaches the account data loader.
                this.Context.AccountDataLoader.SetConnectionState(false, true, 0);
            }

            if (serviceSettingsChanged)
            {
                // Raised on the live settings, not the copy, so listeners elsewhere in the app
                // read the values just copied.
                settings.RaiseChanged();
            }

            // Runs on every real change, even when no service-related field differed, and always
            // before the save.
            this.Context.ApplyServiceInterfaceSettings();
            this.Context.AppSettings.Save();
        }

        /// <summary>
        /// Saving tells its notices through this method, so that SaveSettings itself names no
        /// message-box type.
        /// </summary>
        private void ShowNotice(ResourceName message)
        {
            this.Context.GetWindowDialogs().ShowMessageBox(message, ResourceNames.Common_Notice, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        private void MoveProtocolToFallback(object protocol)
        {
            // The protocol is appended at the end of the fallback list.
            this.AvailableProtocols.Remove((IVpnProtocolVM)protocol);
            this.FallbackProtocols.Add((IVpnProtocolVM)protocol);
        }

        private void RemoveProtocolFromFallback(object protocol)
        {
            this.FallbackProtocols.Remove((IVpnProtocolVM)protocol);
            // A protocol taken out of the fallback list goes to the end of the available list, not
            // back to its earlier place.
            this.AvailableProtocols.Add((IVpnProtocolVM)protocol);
        }

        /// <summary>Moves a fallback protocol one place up (-1) or down (1); the ends stay where they are.</summary>
        private void MoveFallback(IVpnProtocolVM protocol, int step)
        {
            // Example: three fallback entries. Index 0 with step -1 gives -1, so nothing moves;
            // index 1 with step 1 moves the entry to index 2. A protocol not in the list gives -1
            // and is ignored.
            var index = this.FallbackProtocols.IndexOf(protocol);
            if (index >= 0 && index + step >= 0 && index + step < this.FallbackProtocols.Count)
            {
                this.FallbackProtocols.Move(index, index + step);
            }
        }

        /// <summary>
        /// The default is the Settings setter's: every enabled protocol but the first is available
        /// and the fallback list is empty.
        /// </summary>
        private void RestoreDefaultFallback(object parameter)
        {
            // Built from VpnProtocols rather than from the two current lists, so entries return in
            // their original order.
            this.AvailableProtocols.Clear();
            foreach (var protocol in this.VpnProtocols.Skip(1).Where(p => p.Enable))
            {
                this.AvailableProtocols.Add(protocol);
            }

            // Settings.CustomFallback is untouched until SaveSettings writes the now empty list
            // back.
            this.FallbackProtocols.Clear();
        }

        /// <summary>
        /// Every preference goes back to its default except the language; the Settings setter
        /// rebuilds the protocol lists and the tabs' view models.
        /// </summary>
        private void ResetSettings(object parameter)
        {
            // A fresh AppSettings holds the defaults; carrying the language over keeps the UI in
            // its current language.
            var defaults = new AppSettings();
            defaults.LanguageCodeTwoLetter = this.Settings.LanguageCodeTwoLetter;
            // A new instance, so the setter's equality check passes and the whole page is rebuilt;
            // the protocol lists and selection follow the defaults. First in that setter throws if
            // the default VpnType matches no protocol.
            this.Settings = defaults;
        }

        private void OnShutdownStarted(object s, EventArgs e)
        {
            this.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed before the save, and the save still runs afterwards.
            base.Dispose(disposing);

            // The finalizer path stops here, so saving, protocol disposal and unsubscribing happen
            // only on an explicit Dispose.
            if (!disposing)
            {
                return;
            }

            // The unsaved edits are written when the page goes away, whether it is left normally
            // or the app shuts down.
            if (!this._settingsSaved)
            {
                this.SaveSettings();
            }

            // Disposes every protocol view model, including the first, which never appears in
            // either list.
            foreach (var protocol in this.VpnProtocols)
            {
                protocol.Dispose();
            }

            // Undoes the three constructor subscriptions so the shared objects no longer keep this
            // page alive.
            this.Context.AppSettings.Settings.RemoveUserInfoChanged(this.ApiOnUserInfoChanged);
            this.Context.Updater.BusyChanged -= this.OnUpdaterBusyChanged;
            DispatcherProvider.Current.ShutdownStarted -= this.OnShutdownStarted;
        }

        private void OnSplitTunnelingPropertyChanged(object s, PropertyChangedEventArgs e)
        {

            // Only Mode matters here; it is what CanLimitConnectionToVpn reads.
            if (e.PropertyName != nameof(SplitTunnelingViewModel.Mode))
            {
                return;
            }

            // Raised with an empty name, as the SplitTunnelingVM setter also does.
            this.RaisePropertyChanged("");
        }

        #region Private Members

        private void OnSettingsChanged(object s, EventArgs e)
        {
            // Passes the edited copy, so the icon shows unsaved edits.
            this.BaseWindowVM.RefreshAppIcon(this.Settings);
        }

        private IntRange GetOpenVpnPortRange()
        {
            IntRange result;
            try
            {
                // Runs on a worker thread from LoadOpenVpnPortRangeAsync.
                result = this.Context.GetClientSession().GetVpnSettings().Options.Port;
            }
            catch (Exception)
            {
                // Any failure of the session lookup falls back to the fixed range 3000–3100
                // instead of failing the page.
                var range = new IntRange();
                range.Min = 3000;
                range.Max = 3100;
                result = range;
            }

            return result;
        }

        #endregion

        #endregion

        #region Nested Types

        /// <summary>
        /// Pairs a tab with a visibility flag; the page's index into the Tabs list, not this
        /// object, is what gets selected.
        /// </summary>
        protected class SettingsTabItem
        {
            private readonly SettingsTab _tab;

            /// <summary>A tab starts visible; the Lab tab is hidden by the page when the account has no lab features.</summary>
            public SettingsTabItem(SettingsTab tab)
            {
                this._tab = tab;
                this.IsVisible = true;
            }

            /// <summary>
            /// Exposed as a method so that the tab value stays fixed for the item's lifetime.
            /// </summary>
            public SettingsTab GetTab() => this._tab;

            /// <summary>
            /// ChangeSelectedTab skips a tab while this is false.
            /// </summary>
            public bool IsVisible
            {
                get;

                set;
            }
        }

        #endregion
    }
}
