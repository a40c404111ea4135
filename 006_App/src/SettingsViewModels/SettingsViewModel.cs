/*
 * Backs the settings page. It holds one SettingsModel that is being edited, a set of child view
 * models built from that model's sections, and commands that manage a two-list fallback protocol
 * order and open pages or dialogs. Assigning Settings is the central step: it rebuilds the
 * available and fallback protocol lists, picks the selected protocol, and recreates the kill
 * switch, split tunneling, firewall policy and auto-connect view models against the new model.
 * Edits stay in that model until SaveSettings runs, either on logout or on dispose, which
 * application exit also reaches. SaveSettings normalizes DNS and whitelist values, stores the
 * model, and applies side effects only for values that differ. The isLoggingOut flag keeps the
 * logout path from saving twice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using App.Ranges;
using AutoConnect;
using FirewallPolicy;
using FirewallSettings;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.GUI;
using Calmedor.Common.Localization;
using Calmedor.Configuration;
using Calmedor.Localization;
using Installation;
using InstallerContracts;
using Navigation;
using SettingsSections;
using IVpnProtocolVM = VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM;
using VpnApp.Theme.Contracts.SettingsPage;

namespace SettingsViewModels
{
    /// <summary>
    /// Implements ISettingsPage. The child view models are replaced each time Settings is assigned,
    /// and SelectedTab maps integer tab indexes onto SettingsSection values.
    /// </summary>
    class SettingsViewModel : ViewModelBase, ISettingsPage
    {
        #region Private

        private object selectedLanguage;

        private bool updateAvailable;

        private object selectedProtocol;

        private object version;

        private int openVpnMinPort;

        private int openVpnMaxPort;

        /// <summary>
        /// Set by OnLogout after it has already saved, so that Dispose skips its own SaveSettings
        /// call.
        /// </summary>
        private bool isLoggingOut;

        private int selectedSettingsTab;

        private int selectedKillSwitchTab;

        private int selectedProtocolTab;

        private int selectedSupportTab;

        private int selectedSplitTunnelingTab;

        private readonly Logger logger;

        private object settings;

        private ObservableCollection<IVpnProtocolVM> availableProtocols;

        private ObservableCollection<IVpnProtocolVM> fallbackProtocols;

        private object killSwitchScriptsVM;

        private object splitTunnelingVM;

        private object stealthGuardSettingsVM;

        private object autoConnectionVM;

        /// <summary>
        /// Backs SelectedTab. SetSelectedTab compares against it, which ends the re-entry between
        /// SetSelectedTab and the SelectedTab setter.
        /// </summary>
        private SettingsSection selectedSection;

        #endregion

        private readonly NavigationModel navigationVM;

        private readonly ConnectionLogViewModel connectionLogVM;

        private readonly ContactSupportViewModel contactSupportVM;

        /// <summary>
        /// Every protocol view model. The first entry never appears in AvailableProtocols or
        /// FallbackProtocols, and Dispose disposes each entry.
        /// </summary>
        private readonly IList<IVpnProtocolVM> vpnProtocols;

        private readonly ICommand checkForUpdatesCommand;

        private readonly ICommand termsOfServiceCommand;

        private readonly ICommand privacyPolicyCommand;

        private readonly ICommand trademarksCommand;

        private readonly ICommand logoutCommand;

        private readonly ICommand moveProtocolToFallbackCommand;

        private readonly ICommand removeProtocolFromFallbackCommand;

        private readonly ICommand fallbackUpCommand;

        private readonly ICommand fallbackDownCommand;

        private readonly ICommand restoreDefaultFallbackCommand;

        private readonly ICommand resetSettingsCommand;

        private readonly ICommand chromeExtensionCommand;

        private readonly ICommand firefoxExtensionCommand;

        #region public

        /// <summary>
        /// Has no field of its own; it reads and writes the current Settings model directly.
        /// </summary>
        public bool ShowAdvancedSettings
        {
            get { return Settings.ShowAdvancedSettings; }
            set
            {
                Settings.ShowAdvancedSettings = value;
                RaisePropertyChanged(nameof(ShowAdvancedSettings));
            }
        }

        /// <summary>
        /// True only on Windows 8 or later; no setting affects it.
        /// </summary>
        public bool ShowOpenVpnAdapterSettings
        {
            get { return OSVersionHelper.IsWindows8OrGreater; }
        }

        public NavigationModel NavigationVM
        {
            get { return navigationVM; }
        }

        public ConnectionLogViewModel ConnectionLogVM
        {
            get { return connectionLogVM; }
        }

        public string Username
        {
            get { return (string) Context.AppSettings.Settings.Username; }
        }

        public string AccountType
        {
            get { return (string) BaseWindowVM.MainFormVM.AccountType; }
        }

        /// <summary>
        /// Each read builds a new item list from the OpenVpnAdapter enum through EnumItemsProvider,
        /// and the protocol list below does the same for OpenVpnProtocol.
        /// </summary>
        public System.Collections.IEnumerable AvailableOpenVpnAdapters
        {
            get { return new EnumItemsProvider(typeof(OpenVpnAdapter)).xfYLKPw3rL(); }
        }

        public System.Collections.IEnumerable AvailableOpenVpnProtocols
        {
            get { return new EnumItemsProvider(typeof(OpenVpnProtocol)).xfYLKPw3rL(); }
        }

        public string AppName
        {
            get { return (string) GlobalConfig.Get(GlobalConfig.Strings.AppName); }
        }

        public string Copyright
        {
            get { return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright; }
        }

        public IFirewallPolicy StealthGuardSettingsVM
        {
            get { return (IFirewallPolicy)stealthGuardSettingsVM; }
            private set { SetProperty(ref stealthGuardSettingsVM, value); }
        }

        /// <summary>
        /// Rejects null and ignores the instance already held. It moves
        /// OnSplitTunnelingPropertyChanged from the old view model to the new one, so only the
        /// current one can trigger a UserTraffic refresh.
        /// </summary>
        public IFirewallViewModel SplitTunnelingVM
        {
            get { return (IFirewallViewModel)splitTunnelingVM; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("NU");
                }

                if (object.Equals(value, splitTunnelingVM))
                {
                    return;
                }

                if (splitTunnelingVM != null)
                {
                    SplitTunnelingVM.PropertyChanged -= OnSplitTunnelingPropertyChanged;
                }

                splitTunnelingVM = value;
                SplitTunnelingVM.PropertyChanged += OnSplitTunnelingPropertyChanged;
                RaisePropertyChanged("SplitTunnelingVM");
                RaisePropertyChanged("UserTraffic");
            }
        }

        public KillSwitchScriptsViewModel KillSwitchScriptsVM
        {
            get { return (KillSwitchScriptsViewModel)killSwitchScriptsVM; }
            private set { SetProperty(ref killSwitchScriptsVM, value); }
        }

        public ContactSupportViewModel ContactSupportVM
        {
            get { return contactSupportVM; }
        }

        public AutoConnectionViewModel AutoConnectionVM
        {
            get { return (AutoConnectionViewModel)autoConnectionVM; }
            private set { SetProperty(ref autoConnectionVM, value); }
        }

        /// <summary>
        /// Edited as one block of text, one entry per line. Splitting keeps empty lines;
        /// SaveSettings removes them later, so a blank middle line lasts only until the next save.
        /// </summary>
        public string KillSwitchWhitelistRaw
        {
            get { return string.Join(Environment.NewLine, Settings.NhT4dSxjYP); }
            set
            {
                Settings.NhT4dSxjYP = string.IsNullOrWhiteSpace(value)
                    ? new string[0]
                    : value.Split(new[] {Environment.NewLine}, StringSplitOptions.None);
            }
        }

        /// <summary>
        /// The bounds are filled from the range that ApplyOpenVpnPortRangeAsync fetches; the
        /// setters are private, so the view can only read them.
        /// </summary>
        public int OpenVpnMinPort
        {
            get { return this.openVpnMinPort; }
            private set { this.SetProperty(ref this.openVpnMinPort, value); }
        }

        public int OpenVpnMaxPort
        {
            get { return this.openVpnMaxPort; }
            private set { this.SetProperty(ref this.openVpnMaxPort, value); }
        }

        /// <summary>
        /// Falls back to the literal N/A when the traffic indicator's short text is null or empty.
        /// </summary>
        public string UserTraffic
        {
            get
            {
                var i = (string) BaseWindowVM.MainFormVM.TrafficIndicatorVM.ShortProgressText;

                if (string.IsNullOrEmpty(i))
                {
                    return "N/A";
                }

                return i;
            }
        }

        /// <summary>
        /// Formatted with ToShortDateString, so the text follows the current culture's short date
        /// pattern.
        /// </summary>
        public string AccountExpirationDate
        {
            get
            {
                DateTime d = this.Context.AppSettings.Settings.BPYxSjHuWL.O9BG1nW2UF.TWd9qPa6D2;

                return d.ToShortDateString();
            }
        }

        public string Version
        {
            // Only OnUpdateCheckCompleted assigns this value.
            get { return (string) version; }
            private set { SetProperty(ref version, value); }
        }

        /// <summary>
        /// In design mode the getter always returns true, whatever the field holds.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                if (DesignModeDetector.IsDesignMode)
                {
                    return true;
                }

                return updateAvailable;
            }
            private set { SetProperty(ref updateAvailable, value); }
        }

        public SettingsModel Settings
        {
            get { return (SettingsModel)settings; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("NU");
                }

                if (object.Equals(value, settings))
                {
                    return;
                }

                // Remembers whether a model was attached before the field is overwritten. Only a
                // replacement, not the first assignment, calls OnSettingsChanged immediately so
                // the app icon matches the new model.
                bool i = (settings != null);

                if (settings != null)
                {
                    // OnSettingsChanged is passed to EISt70OTam on the outgoing model here and to
                    // kTFtKau1it on the incoming one below. This must happen before the field
                    // changes, because Settings still returns the old model at this point.
                    Settings.EISt70OTam(OnSettingsChanged);
                }

                settings = value;
                Settings.kTFtKau1it(OnSettingsChanged);

                if (i)
                {
                    OnSettingsChanged(this, EventArgs.Empty);
                }

                // New collections are created rather than the old ones cleared, so bindings
                // receive a property change for each list.
                AvailableProtocols = new ObservableCollection<IVpnProtocolVM>();
                FallbackProtocols = new ObservableCollection<IVpnProtocolVM>();

                // The first entry of VpnProtocols is never offered as a fallback, and disabled
                // protocols are left out. Each remaining protocol goes into exactly one of the two
                // lists; the fallback list takes the order it was saved in.
                foreach (IVpnProtocolVM protocol in VpnProtocols.Skip(1).Where(p => p.Enable).OrderBy(p => Settings.nIjt3DxPR5.ToList().IndexOf(p.Protocol)))
                {
                    if (Settings.nIjt3DxPR5.Contains(protocol.Protocol))
                    {
                        FallbackProtocols.Add(protocol);
                    }
                    else
                    {
                        AvailableProtocols.Add(protocol);
                    }
                }

                // First throws InvalidOperationException if no entry of VpnProtocols has the
                // protocol stored in GFy4aYBG71. Unlike the lists built above, this search
                // includes the first entry.
                SelectedProtocol = VpnProtocols.First(IsSelectedProtocol);
                // The four child view models are rebuilt on every assignment so that they work on
                // sections of the new model. Setting SplitTunnelingVM also moves its
                // PropertyChanged handler.
                KillSwitchScriptsVM = new KillSwitchScriptsController((KillSwitchScriptsSettings) Settings.v2Wti1GS8P, Context.AppSettings.f7iV2QbcTj());
                SplitTunnelingVM = new Calmedor.ViewModels.Settings.KillSwitch.SplitTunnelingVM((ConnectionContext) Context.LZRxwUq9mM(), (SplitTunnelSettings) Settings.PFBtHXBh1c);
                StealthGuardSettingsVM = new Calmedor.ViewModels.Settings.StealthGuardSettingsVM((ConnectionContext) Context.LZRxwUq9mM(), Settings.PFBtHXBh1c);
                AutoConnectionVM = new Calmedor.ViewModels.Settings.AutoConnectionVM((AutoConnectSettings) Settings.gVCtQfPSPc);
                RaisePropertyChanged("Settings");
                RaisePropertyChanged("KillSwitchWhitelistRaw");
            }
        }

        public IList<IVpnProtocolVM> VpnProtocols
        {
            get { return vpnProtocols; }
        }

        public ObservableCollection<IVpnProtocolVM> AvailableProtocols
        {
            get { return availableProtocols; }
            private set { SetProperty(ref availableProtocols, value); }
        }

        public ObservableCollection<IVpnProtocolVM> FallbackProtocols
        {
            get { return fallbackProtocols; }
            private set { SetProperty(ref fallbackProtocols, value); }
        }

        public IVpnProtocolVM SelectedProtocol
        {
            get { return (IVpnProtocolVM)selectedProtocol; }
            set
            {
                if (object.Equals(value, selectedProtocol))
                {
                    return;
                }

                // The previous value is captured so the revert below can restore it.
                IVpnProtocolVM previous = (IVpnProtocolVM)selectedProtocol;
                selectedProtocol = value;
                RaisePropertyChanged("SelectedProtocol");

                // The revert is deferred. The disabled choice is first stored and raised; then the
                // dispatcher restores the previous value and raises again after the current update
                // has finished.
                Action i = delegate
                {
                    WpfApplication.Current.BeginInvoke(() =>
                    {
                        selectedProtocol = previous;
                        RaisePropertyChanged("SelectedProtocol");
                    });
                };

                // A disabled protocol is never written to Settings; only an enabled one reaches
                // GFy4aYBG71.
                if (!value.Enable)
                {
                    i();
                    return;
                }

                Settings.GFy4aYBG71 = value.Protocol;
            }
        }

        public IEnumerable<System.Globalization.CultureInfo> Languages
        {
            // Sorted by each culture's native name rather than its code.
            get { return XamlLocalization.Languages.OrderBy(e => e.NativeName); }
        }

        public System.Globalization.CultureInfo SelectedLanguage
        {
            get { return (System.Globalization.CultureInfo)selectedLanguage; }
            // Stores the culture name in the model and passes that same name to s2xV4LSZRR on the
            // object returned by o6GxiIykGG(). SaveSettings later compares this name with the
            // stored configuration to decide whether to reload account data.
            set
            {
                selectedLanguage = value;
                Settings.Xty4DGmh4v = value.Name;
                Context.o6GxiIykGG().s2xV4LSZRR(Settings.Xty4DGmh4v);
            }
        }

        public bool IsNotFreeTrial
        {
            get { return !Context.AppSettings.Settings.FHnx8uksHx.ng3GzvDefx; }
        }

        public bool UserHasUnlimitedTraffic
        {
            get { return !((AccountInfo)Context.AppSettings.Settings.BPYxSjHuWL).zD6GXFOdqh; }
        }

        public ICommand CommandCheckForUpdates
        {
            get { return checkForUpdatesCommand; }
        }

        public ICommand CommandTermsOfService
        {
            get { return termsOfServiceCommand; }
        }

        public ICommand CommandPrivacyPolicy
        {
            get { return privacyPolicyCommand; }
        }

        public ICommand CommandTrademarks
        {
            get { return trademarksCommand; }
        }

        public ICommand CommandLogout
        {
            get { return logoutCommand; }
        }

        public ICommand CommandMoveProtocolToFallback
        {
            get { return moveProtocolToFallbackCommand; }
        }

        public ICommand CommandRemoveProtocolFromFallback
        {
            get { return removeProtocolFromFallbackCommand; }
        }

        public ICommand CommandFallbackUp
        {
            get { return fallbackUpCommand; }
        }

        public ICommand CommandFallbackDown
        {
            get { return fallbackDownCommand; }
        }

        public ICommand CommandRestoreDefaultFallback
        {
            get { return restoreDefaultFallbackCommand; }
        }

        public ICommand CommandResetSettings
        {
            get { return resetSettingsCommand; }
        }

        public ICommand CommandChromeExtension
        {
            get { return chromeExtensionCommand; }
        }

        public ICommand CommandFirefoxExtension
        {
            get { return firefoxExtensionCommand; }
        }

        public int SelectedTab
        {
            get { return (int)GetSelectedTab(); }
            // Converts the index to a SettingsSection. For example, going from section 0 to 2 sets
            // selectedSection to 2, then SetSelectedTab assigns SelectedTab again. That inner call
            // finds 2 already equal, returns, and raises SelectedTab, so the notification can fire
            // twice.
            set
            {
                SetSelectedTab((SettingsSection)value);
                RaisePropertyChanged("SelectedTab");
            }
        }

        private SettingsSection GetSelectedTab()
        {
            return selectedSection;
        }

        public void SetSelectedTab(SettingsSection e)
        {
            if (e == selectedSection)
            {
                return;
            }

            selectedSection = e;
            SelectedTab = (int)e;
        }

        public int SelectedSettingsTab
        {
            get { return selectedSettingsTab; }
            set { SetProperty(ref selectedSettingsTab, value); }
        }

        public int SelectedKillSwitchTab
        {
            get { return selectedKillSwitchTab; }
            set { SetProperty(ref selectedKillSwitchTab, value); }

        }

        public int SelectedProtocolTab
        {
            get { return selectedProtocolTab; }
            set { SetProperty(ref selectedProtocolTab, value); }
        }

        public int SelectedSupportTab
        {
            get { return selectedSupportTab; }
            set { SetProperty(ref selectedSupportTab, value); }
        }

        public int SelectedSplitTunnelingTab
        {
            get { return selectedSplitTunnelingTab; }
            set { SetProperty(ref selectedSplitTunnelingTab, value); }
        }
        /// <summary>
        /// True only while the split tunneling mode is None. The cast requires SplitTunnelingVM to
        /// be the concrete SplitTunnelingVM class.
        /// </summary>
        public bool CanLimitConnectionToVpn
        {
            get { return ((Calmedor.ViewModels.Settings.KillSwitch.SplitTunnelingVM)SplitTunnelingVM).Mode == SplitTunnelMode.None; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// GetOpenVpnPortRange runs on a thread-pool thread; after the await, the bounds are set
        /// and the stored port is clamped. For example, with a range of 3000 to 3100, a stored port
        /// of 443 logs a message and becomes 3000, while 3050 is left unchanged.
        /// </summary>
        private async Task ApplyOpenVpnPortRangeAsync()
        {
            IntRange e = await Task.Run(new Func<IntRange>(GetOpenVpnPortRange));

            OpenVpnMinPort = e.Min;

            OpenVpnMaxPort = e.Max;

            OpenVpnSettings i = Settings.OpenVpnSettings;

            if ((int) i.Port > e.Max || (int) i.Port < e.Min)
            {
                logger.Debug(string.Format("Port {0} is out of range. Setting port to minimum {1}",
                    (int) i.Port, e.Min));
                i.Port = e.Min;
            }
        }

        protected override void OnCommandBack()
        {
            BaseWindowVM.ShowMainPage(false, false);
        }

        /// <summary>
        /// Raises every property derived from account data. The AccountInfo argument is not read;
        /// the getters fetch fresh values.
        /// </summary>
        void OnAccountInfoChanged(object e, AccountInfo i)
        {
            RaisePropertyChanged("UserTraffic");
            RaisePropertyChanged("IsNotFreeTrial");
            RaisePropertyChanged("AccountExpirationDate");
            RaisePropertyChanged("UserHasUnlimitedTraffic");
        }

        /// <summary>
        /// The text is the version followed by a space and the chosen resource in parentheses.
        /// Which resource is chosen depends on UpdateAvailable of the updater cast to
        /// UpdateChecker.
        /// </summary>
        void OnUpdateCheckCompleted(object e, EventArgs i)
        {
            string u = Context.Version.ToString();
            ResourceName s = ResourceNames.SettingsWindow_NoUpdateAvailable;

            if (((UpdateChecker)Context.Updater)
                .UpdateAvailable)
            {
                s = ResourceNames.SettingsWindow_UpdateAvailable;
            }

            Version = u + string.Format(" ({0})", s);
            UpdateAvailable = Context.Updater.UpdateAvailable;
        }

        /// <summary>
        /// Normalizes the edited model, hands it to the stored configuration o, then runs side
        /// effects for what changed. If RXJtugh5B0 returns true, it stops early and nothing is
        /// stored or saved.
        /// </summary>
        private void SaveSettings()
        {
            // The fallback order on screen, built with the up and down commands, is stored as a
            // HashSet filled in that order; the Settings setter lists the protocols in it again.
            Settings.nIjt3DxPR5 = new HashSet<VpnProtocol>(FallbackProtocols.Select(p => p.Protocol));

            // DNS servers are kept only as a full pair. If either is blank, both become null, so a
            // filled Dns with an empty Dns2 stores neither.
            if (string.IsNullOrWhiteSpace(Settings.Dns) || string.IsNullOrWhiteSpace(Settings.Dns2))
            {
                Settings.Dns = null;
                Settings.Dns2 = null;
            }

            // The same pairing rule applies to the IPv6 servers.
            if (string.IsNullOrWhiteSpace(Settings.DnsIPv6) || string.IsNullOrWhiteSpace(Settings.Dns2IPv6))
            {
                Settings.DnsIPv6 = null;
                Settings.Dns2IPv6 = null;
            }

            // Drops whitespace-only whitelist entries and trims the rest, so the lines "a", "", "
            // b " are stored as "a" and "b".
            Settings.NhT4dSxjYP = Settings.NhT4dSxjYP.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToArray();

            Calmedor.Configuration.Settings o = (Calmedor.Configuration.Settings) Context.AppSettings.Settings;

            if (o.RXJtugh5B0(Settings))
            {
                logger.Debug("Settings not saved");
                return;
            }

            SplitTunnelSettings splitTunnel = (SplitTunnelSettings) Settings.PFBtHXBh1c;

            // The notice appears when split tunneling is active together with N9LVAVtcNa or
            // LimitAppsToVpn. Saving continues after the user clicks OK.
            if (splitTunnel.Mode != SplitTunnelMode.None &&
                (splitTunnel.N9LVAVtcNa || splitTunnel.LimitAppsToVpn))
            {
                ((DialogService)Context.LZRxwUq9mM()).ShowMessageBox(ResourceNames.Msg_SplitTunnelWillBeIgnored,
                    ResourceNames.Common_Notice, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Both flags are computed before M0btytcqiq(Settings) runs, comparing the values held
            // in o against the edited model.
            bool i = o.Ea3TwXdvNf != Settings.Xty4DGmh4v;

            // The whitelist counts as changed whenever its joined text differs, so merely
            // reordering entries also triggers f7Ntg7jr8K.
            bool changed = o.AvoidDnsLeaks != Settings.AvoidDnsLeaks
                || o.Dns != Settings.Dns
                || o.Dns2 != Settings.Dns2
                || o.DnsIPv6 != Settings.DnsIPv6
                || o.Dns2IPv6 != Settings.Dns2IPv6
                || o.LimitConnectionToVpn != Settings.LimitConnectionToVpn
                || string.Join(Environment.NewLine, o.YD7T7qUFEZ) != string.Join(Environment.NewLine, Settings.NhT4dSxjYP)
                || ((SplitTunnelSettings) o.hF6xdwBTrs).Mode != splitTunnel.Mode;

            o.M0btytcqiq(Settings);
            ((KillSwitchScriptsController)KillSwitchScriptsVM).nD42L3OH18();

            // A language change reloads account data through BeginLoadAsync.
            if (i)
            {
                Context.AccountDataLoader.BeginLoadAsync(false, true, 0);
            }

            if (changed)
            {
                o.f7Ntg7jr8K();
            }

            // These two calls run on every save that passes the RXJtugh5B0 check, whether or not
            // anything changed.
            Context.ApplyServiceInterfaceSettings();
            Context.AppSettings.Save();
        }

        private void OnApplicationExit(object e, EventArgs i)
        {
            Dispose();
        }

        /// <summary>
        /// Managed cleanup runs only when e is true. Settings are saved unless OnLogout has already
        /// saved them; then each protocol view model is disposed, and the handlers are passed to
        /// jQnpWMG4NR, lrAVUKwIOd and NMGxLrOSbh.
        /// </summary>
        protected override void Dispose(bool e)
        {
            base.Dispose(e);

            if (e)
            {
                if (!isLoggingOut)
                {
                    SaveSettings();
                }

                foreach (IVpnProtocolVM protocol in VpnProtocols)
                {
                    protocol.Dispose();
                }

                ((Calmedor.Configuration.Settings)Context.AppSettings
                    .Settings).jQnpWMG4NR(OnAccountInfoChanged);

                ((UpdateChecker)Context.Updater).lrAVUKwIOd(new EventHandler(OnUpdateCheckCompleted));
                WpfApplication.Current.NMGxLrOSbh(OnApplicationExit);
            }
        }

        /// <summary>
        /// Only a change to the property named Strings refreshes UserTraffic; other names and a
        /// null name are ignored.
        /// </summary>
        private void OnSplitTunnelingPropertyChanged(object e, PropertyChangedEventArgs i)
        {
            string o = i.PropertyName;
            if (o != null)
            {
                if (o == "Strings")
                {
                    RaisePropertyChanged("UserTraffic");
                }
            }
        }

        /// <summary>
        /// Attached to the current model by the Settings setter; it passes that model to
        /// RefreshAppIcon.
        /// </summary>
        private void OnSettingsChanged(object e, EventArgs i)
        {
            BaseWindowVM.RefreshAppIcon(Settings);
        }

        private bool IsSelectedProtocol(IVpnProtocolVM e)
        {
            return e.Protocol == Settings.GFy4aYBG71;
        }

        /// <summary>
        /// Any exception while reading the range yields the fixed range 3000 to 3100 instead.
        /// </summary>
        private IntRange GetOpenVpnPortRange()
        {
            IntRange e = default(IntRange);

            try
            {
                e = ((OpenVpnPortSettings)Context.jSMxGFM7P7().RFLNxBCZR3()
                    .D859hi4c37).ob09UieGpb;
            }
            catch (Exception)
            {
                e = new IntRange()
                {
                    Min = 3000,
                    Max = 3100
                };
            }

            return e;
        }

        /// <summary>
        /// Wraps a protocol in a ProtocolItem tied to the main window view model. The cast throws
        /// unless BaseWindowVM is a MainWindowViewModel.
        /// </summary>
        private ProtocolItem CreateProtocolItem(VpnProtocol e)
        {
            return new ProtocolItem(e, (MainWindowViewModel)BaseWindowVM);
        }

        private static int GetProtocolOrder(ProtocolItem e)
        {
            return e.fP5fEmL4Wj();
        }

        /// <summary>
        /// Passes true and the current model to mCTTnxMPQQ on the updater.
        /// </summary>
        private void CheckForUpdates(object e)
        {
            Context.Updater.mCTTnxMPQQ(true, Settings);
        }

        /// <summary>
        /// Each of the four navigation handlers passes its own InstallerOptions value, with null as
        /// the second argument, to Install on the object returned by aQsx4gUHcW().
        /// </summary>
        private void OnNavigateToSupport(object e)
        {
            ((IInstallerInfo)Context.aQsx4gUHcW()).Install(InstallerOptions.Support, null);
        }

        private void OnNavigateToContact(object e)
        {
            ((IInstallerInfo)Context.aQsx4gUHcW()).Install(InstallerOptions.Contact, null);
        }

        private void OnNavigateToPrivacy(object e)
        {
            ((IInstallerInfo)Context.aQsx4gUHcW()).Install(InstallerOptions.PrivacyPolicy, null);
        }

        private void OnNavigateToTerms(object e)
        {
            ((IInstallerInfo)Context.aQsx4gUHcW()).Install(InstallerOptions.TermsOfService, null);
        }

        private void ShowTrademarksMessage(object e)
        {
            MessageBoxPresenter.WNidTWTsoy(ResourceNames.Trademarks_Text, ResourceNames.Common_Trademarks,
                MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Saves before setting isLoggingOut, so a Dispose triggered during Logout does not save a
        /// second time.
        /// </summary>
        private void OnLogout(object e)
        {
            SaveSettings();
            isLoggingOut = true;
            ((MainWindowViewModel)BaseWindowVM).Logout();
        }

        /// <summary>
        /// This handler and the next one switch CanCommandBack off and on.
        /// </summary>
        private void OnCommandBackDisabled(object e, EventArgs i)
        {
            CanCommandBack = false;
        }

        private void OnCommandBackEnabled(object e, EventArgs i)
        {
            CanCommandBack = true;
        }

        /// <summary>
        /// The parameter must be a ProtocolItem that also implements IVpnProtocolVM, or a cast
        /// throws. The item is added at the end of the fallback order.
        /// </summary>
        private void MoveProtocolToFallback(object obj)
        {
            ProtocolItem e = (ProtocolItem)obj;
            AvailableProtocols.Remove((IVpnProtocolVM)e);
            FallbackProtocols.Add((IVpnProtocolVM)e);
        }

        private void RemoveProtocolFromFallback(object obj)
        {
            ProtocolItem e = (ProtocolItem)obj;
            FallbackProtocols.Remove((IVpnProtocolVM)e);
            AvailableProtocols.Add((IVpnProtocolVM)e);
        }

        /// <summary>
        /// For example, in [A, B, C] moving C up removes it from index 2 and inserts it at index 1,
        /// giving [A, C, B]. The first item stays where it is.
        /// </summary>
        private void MoveFallbackUp(object obj)
        {
            ProtocolItem e = (ProtocolItem)obj;
            int index = FallbackProtocols.IndexOf((IVpnProtocolVM)e);

            if (index > 0)
            {
                FallbackProtocols.RemoveAt(index);
                FallbackProtocols.Insert(index - 1, (IVpnProtocolVM)e);
            }
        }

        /// <summary>
        /// For example, in [A, B, C] moving A down gives [B, A, C]. The last item stays where it
        /// is.
        /// </summary>
        private void MoveFallbackDown(object obj)
        {
            ProtocolItem e = (ProtocolItem)obj;
            int index = FallbackProtocols.IndexOf((IVpnProtocolVM)e);

            if (index < FallbackProtocols.Count - 1)
            {
                FallbackProtocols.RemoveAt(index);
                FallbackProtocols.Insert(index + 1, (IVpnProtocolVM)e);
            }
        }

        /// <summary>
        /// Puts every enabled protocol after the first back into AvailableProtocols in VpnProtocols
        /// order and empties the fallback list. The stored set changes only when SaveSettings runs.
        /// </summary>
        private void RestoreDefaultFallback(object e)
        {
            AvailableProtocols.Clear();

            foreach (IVpnProtocolVM protocol in VpnProtocols.Skip(1).Where(p => p.Enable))
            {
                AvailableProtocols.Add(protocol);
            }

            FallbackProtocols.Clear();
        }

        /// <summary>
        /// Replaces the model with defaults but keeps the current language. The Settings setter
        /// then rebuilds the protocol lists and the child view models.
        /// </summary>
        private void ResetSettings(object e)
        {
            SettingsModel defaults = new SettingsModel();
            defaults.Xty4DGmh4v = Settings.Xty4DGmh4v;
            Settings = defaults;
        }
        #endregion
    }
}
