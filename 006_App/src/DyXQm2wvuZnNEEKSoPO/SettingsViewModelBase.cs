/*
 * Backs a settings page that edits a TrayIconSettings object, exposes the values and commands a
 * view binds to, and writes the edits back to the application settings. Assigning Settings is the
 * central step: it moves the change handler to the new object, rebuilds the available and fallback
 * protocol lists, picks the saved protocol and creates the child view models from sections of that
 * object. Edits stay in Settings until SaveSettings normalises them, hands them to the application
 * settings and saves. SaveSettings runs either from Logout, which sets settingsSaved, or from
 * Dispose when that flag is still false, so each instance saves once. The nested
 * ProtocolCommandHandler reaches the owner's private members to move protocols between the two
 * lists and run account actions.
 */
namespace DyXQm2wvuZnNEEKSoPO
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Abstract base: subclasses supply the Tabs list, which SelectTab searches, and may override
    /// OnSelectedTabInternalChanged.
    /// </summary>
    internal abstract class SettingsViewModelBase : WKQVdiWyW68o7EQHSr.ViewModelBase
    {
        private CultureInfo selectedLanguage;
        private VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM selectedProtocol;
        private string version;
        private bool updateAvailable;
        private int openVpnMinPort;
        private int openVpnMaxPort;
        /// <summary>
        /// Set only by Logout; Dispose skips its save while it is true, so a logout does not save a
        /// second time.
        /// </summary>
        private bool settingsSaved;
        private int selectedSettingsTab;
        private int selectedKillSwitchTab;
        private int selectedProtocolTab;
        private int selectedSupportTab;
        private int selectedSplitTunnelingTab;
        private readonly Calmedor.Common.Logging.ILogger log;
        private dIh6do85lM5yqpQRfYD.TrayIconSettings settings;
        private System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM> availableProtocols;
        private System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM> fallbackProtocols;
        private YE49GurI8qTKX35g63V.jG7QferBmtsrVo41UJG killSwitchScriptsVM;
        private Kvx15lr5gvZkiFQe2ii.Rim50Sr4iIJD32uPZIw splitTunnelingVM;
        private dl53uurZsDiTac1NSGO.jfGZhMronlPCbWJjiZS stealthGuardSettingsVM;
        private Av7n5F1WH1lTTXdaCp5.LMSEHj1hy6u2Emh2S6Z autoConnectionVM;
        private readonly Rqgcpm1kvqXhfRcekWJ.pa7bJl1V5quBuOCmjA5 navigationVM;
        private readonly dhndUL1uxapw0g2gndM.P7hNyf1bnK5RgLLcypD connectionLogVM;
        private readonly g77SNE1n6pPjNZNXW8A.PsKcJi1CgTjOgPuNrnS contactSupportVM;
        private readonly IList<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM> vpnProtocols;
        private readonly ICommand commandCheckForUpdates;
        private readonly ICommand commandTermsOfService;
        private readonly ICommand commandPrivacyPolicy;
        private readonly ICommand commandTrademarks;
        private readonly ICommand commandLogout;
        private readonly ICommand commandMoveProtocolToFallback;
        private readonly ICommand commandRemoveProtocolFromFallback;
        private readonly ICommand commandFallbackUp;
        private readonly ICommand commandFallbackDown;
        private readonly ICommand commandRestoreDefaultFallback;
        private readonly ICommand commandResetSettings;
        private readonly ICommand commandChromeExtension;
        private readonly ICommand commandFirefoxExtension;
        private int selectedTab;

        protected abstract List<SettingsTabItem> Tabs { get; }

        /// <summary>
        /// Reads and writes straight through to Settings, and the setter raises its notification
        /// even when the value is unchanged.
        /// </summary>
        public bool ShowAdvancedSettings
        {
            get
            {
                return Settings.ShowAdvancedSettings;
            }

            set
            {
                Settings.ShowAdvancedSettings = value;
                RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(7808));
            }
        }

        public bool ShowSettingsForWindows8OrGreater
        {
            get
            {
                return Calmedor.Common.OSVersionHelper.IsWindows8OrGreater;
            }
        }

        public Rqgcpm1kvqXhfRcekWJ.pa7bJl1V5quBuOCmjA5 NavigationVM
        {
            get
            {
                return navigationVM;
            }
        }

        public dhndUL1uxapw0g2gndM.P7hNyf1bnK5RgLLcypD ConnectionLogVM
        {
            get
            {
                return connectionLogVM;
            }
        }

        public string Username
        {
            get
            {
                return Context.AppSettings.Settings.Username;
            }
        }

        public string AccountType
        {
            get
            {
                return BaseWindowVM.MainFormVM.AccountType;
            }
        }

        /// <summary>
        /// This getter and the three below each build a new sequence from a type resolved at run
        /// time from a handle, so every read returns a fresh object.
        /// </summary>
        public System.Collections.IEnumerable AvailableServerIpVersions
        {
            get
            {
                return new F30SgiqCS6S6HROhjV.yx5L5JNidXEnEdol0a(Type.GetTypeFromHandle(BTAem05zr8WqsApMw6P.TUbWJy50rXPO1SNVOYP.xdC4EOTo52nV0(16777477))).RCncBe61T5();
            }
        }

        public System.Collections.IEnumerable AvailableOpenVpnAdapters
        {
            get
            {
                return new F30SgiqCS6S6HROhjV.yx5L5JNidXEnEdol0a(Type.GetTypeFromHandle(BTAem05zr8WqsApMw6P.TUbWJy50rXPO1SNVOYP.xdC4EOTo52nV0(16777478))).RCncBe61T5();
            }
        }

        public System.Collections.IEnumerable AvailableOpenVpnProtocols
        {
            get
            {
                return new F30SgiqCS6S6HROhjV.yx5L5JNidXEnEdol0a(Type.GetTypeFromHandle(BTAem05zr8WqsApMw6P.TUbWJy50rXPO1SNVOYP.xdC4EOTo52nV0(16777479))).RCncBe61T5();
            }
        }

        public System.Collections.IEnumerable AvailableBestLocationModes
        {
            get
            {
                return new F30SgiqCS6S6HROhjV.yx5L5JNidXEnEdol0a(Type.GetTypeFromHandle(BTAem05zr8WqsApMw6P.TUbWJy50rXPO1SNVOYP.xdC4EOTo52nV0(33554945))).RCncBe61T5();
            }
        }

        /// <summary>
        /// The value stored under this configuration key must be a string or null, since the cast
        /// fails on any other type.
        /// </summary>
        public string AppName
        {
            get
            {
                return (string)Configuration.GlobalConfig.Get(ResourceHost.ResourceStrings.qoHncRmNvC(1454));
            }
        }

        /// <summary>
        /// The executing assembly must carry an AssemblyCopyrightAttribute, because the lookup
        /// result is dereferenced without a check.
        /// </summary>
        public string Copyright
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            }
        }

        public dl53uurZsDiTac1NSGO.jfGZhMronlPCbWJjiZS StealthGuardSettingsVM
        {
            get
            {
                return stealthGuardSettingsVM;
            }

            private set
            {
                stealthGuardSettingsVM = value;
            }
        }

        /// <summary>
        /// SplitTunnelingVM is only assigned from the Settings setter, which creates a new instance
        /// for each Settings object.
        /// </summary>
        public Kvx15lr5gvZkiFQe2ii.Rim50Sr4iIJD32uPZIw SplitTunnelingVM
        {
            get
            {
                return splitTunnelingVM;
            }

            private set
            {
                // Null is rejected before the old instance is touched, so a failed assignment
                // leaves the current subscription in place.
                if (value == null)
                {
                    throw new ArgumentNullException(ResourceHost.ResourceStrings.qoHncRmNvC(7900));
                }

                if (object.Equals(value, splitTunnelingVM))
                {
                    return;
                }

                // The handler comes off the outgoing instance before it goes on the new one, so
                // only the current child can raise OnSplitTunnelingPropertyChanged.
                if (splitTunnelingVM != null)
                {
                    ((INotifyPropertyChanged)splitTunnelingVM).PropertyChanged -= new PropertyChangedEventHandler(OnSplitTunnelingPropertyChanged);
                }

                splitTunnelingVM = value;
                ((INotifyPropertyChanged)SplitTunnelingVM).PropertyChanged += new PropertyChangedEventHandler(OnSplitTunnelingPropertyChanged);
                RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(7914));
                // This second name is the same one OnSplitTunnelingPropertyChanged re-raises when
                // the child changes.
                RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(7950));
            }
        }

        public YE49GurI8qTKX35g63V.jG7QferBmtsrVo41UJG KillSwitchScriptsVM
        {
            get
            {
                return killSwitchScriptsVM;
            }

            private set
            {
                killSwitchScriptsVM = value;
            }
        }

        public g77SNE1n6pPjNZNXW8A.PsKcJi1CgTjOgPuNrnS ContactSupportVM
        {
            get
            {
                return contactSupportVM;
            }
        }

        public Av7n5F1WH1lTTXdaCp5.LMSEHj1hy6u2Emh2S6Z AutoConnectionVM
        {
            get
            {
                return autoConnectionVM;
            }

            private set
            {
                autoConnectionVM = value;
            }
        }

        /// <summary>
        /// No change notification is raised here. On Windows, setting "a\r\n\r\n b" stores ["a",
        /// "", " b"], and SaveSettings later trims and drops blanks to give ["a", "b"].
        /// </summary>
        public string KillSwitchWhitelistRaw
        {
            get
            {
                return string.Join(Environment.NewLine, Settings.meJAEj3Kja);
            }

            set
            {
                // Blank or whitespace-only input gives an empty array rather than one empty entry;
                // otherwise empty lines are kept until SaveSettings filters them.
                Settings.meJAEj3Kja = string.IsNullOrWhiteSpace(value) ? new string[0] : value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            }
        }

        /// <summary>
        /// Uses the same join, split and later clean-up rules as KillSwitchWhitelistRaw, applied to
        /// a different settings array.
        /// </summary>
        public string FastProxyExcludeRaw
        {
            get
            {
                return string.Join(Environment.NewLine, Settings.bg1FtBmRP2);
            }

            set
            {
                Settings.bg1FtBmRP2 = string.IsNullOrWhiteSpace(value) ? new string[0] : value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            }
        }

        /// <summary>
        /// Filled in by LoadOpenVpnPortRangeAsync after its background lookup completes; until then
        /// it keeps its default of zero.
        /// </summary>
        public int OpenVpnMinPort
        {
            get
            {
                return openVpnMinPort;
            }
            private set
            {
                base.SetProperty<int>(ref openVpnMinPort, value, ResourceHost.ResourceStrings.qoHncRmNvC(8078), null);
            }
        }

        public int OpenVpnMaxPort
        {
            get
            {
                return openVpnMaxPort;
            }
            private set
            {
                base.SetProperty<int>(ref openVpnMaxPort, value, ResourceHost.ResourceStrings.qoHncRmNvC(8110), null);
            }
        }

        public string UserTraffic
        {
            get
            {
                // The cast requires TrafficIndicatorVM to be that concrete type.
                string trafficText = ((uMBTRNrnlMFdeCph7hp.AyxZQyrCuNqLVKe3nOI)BaseWindowVM.MainFormVM.TrafficIndicatorVM).ShortProgressText;
                if (!string.IsNullOrEmpty(trafficText))
                {
                    return trafficText;
                }

                // Returned when no traffic text is available, whether it is null or empty.
                return ResourceHost.ResourceStrings.qoHncRmNvC(8142);
            }
        }

        public string AccountExpirationDate
        {
            get
            {
                // The short date format follows the current thread culture.
                return Context.AppSettings.Settings.clfNerNmME.Plan.YKwQ1rlSt4.ToShortDateString();
            }
        }

        public string Version
        {
            get
            {
                return version;
            }

            private set
            {
                version = value;
            }
        }

        public bool UpdateAvailable
        {
            get
            {
                // In design mode this reports true, so the update indicator shows in the designer.
                if (Calmedor.Common.GUI.DesignModeDetector.IsDesignMode)
                {
                    return true;
                }

                return updateAvailable;
            }

            private set
            {
                base.SetProperty<bool>(ref updateAvailable, value, ResourceHost.ResourceStrings.qoHncRmNvC(8170), null);
            }
        }

        public dIh6do85lM5yqpQRfYD.TrayIconSettings Settings
        {
            get
            {
                return settings;
            }

            // Runs in a fixed order: change-handler swap, protocol lists, selected protocol, child
            // view models, then notifications. The loop below reads Settings, so the field has to
            // be assigned first.
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(ResourceHost.ResourceStrings.qoHncRmNvC(7900));
                }

                if (object.Equals(value, settings))
                {
                    return;
                }

                // OnSettingsChanged is called only when an earlier object is replaced, as in
                // ResetSettings, not on the first assignment.
                bool hadSettings = settings != null;
                if (settings != null)
                {
                    // The outgoing object is passed to djeFc3tB2n and the incoming one to
                    // V54FwXJkeW, each with the OnSettingsChanged handler.
                    settings.djeFc3tB2n(new EventHandler(OnSettingsChanged));
                }

                settings = value;
                settings.V54FwXJkeW(new EventHandler(OnSettingsChanged));
                if (hadSettings)
                {
                    OnSettingsChanged(this, EventArgs.Empty);
                }

                // Fresh collections replace the old ones, so views rebind through the SetProperty
                // notifications. Unsaved protocols sort first (IndexOf gives -1) and keep their
                // VpnProtocols order. With VpnProtocols A,B,C,D and a saved set enumerating D,B:
                // keys are B=1, C=-1, D=0, giving C,D,B, so Available gets C and Fallback gets
                // D,B.
                AvailableProtocols = new System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM>();
                FallbackProtocols = new System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM>();
                // The first entry of VpnProtocols is never offered as a fallback, and disabled
                // protocols are skipped. Each enabled protocol lands in exactly one of the two
                // lists, decided by membership in the saved fallback set, in the set's order.
                foreach (VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM protocol in VpnProtocols.Skip(1).Where(p => p.Enable).OrderBy(p => Settings.Fq6AeLVc2c.ToList().IndexOf(p.Protocol)))
                {
                    (Settings.Fq6AeLVc2c.Contains(protocol.Protocol) ? FallbackProtocols : AvailableProtocols).Add(protocol);
                }

                // The saved protocol must be in VpnProtocols, since First throws when nothing
                // matches; if it is disabled, the SelectedProtocol setter schedules its revert.
                SelectedProtocol = VpnProtocols.First(p => p.Protocol == Settings.j4BAsJNa0D);
                KillSwitchScriptsVM = new apKrobwQkdHje9GCPMX.A1WQsxw6yhdVrRBhnGU((DVaBWFDHxRivZ89QYuJ.KillSwitchSettings)Settings.Aj0AjTKYRe, (PJV3bPK8B9ySaswe7g7.PayloadSource)Context.AppSettings.QYW4rQpRrcH());
                // SplitTunnelingVM and StealthGuardSettingsVM are both built from the same Context
                // object and the same Settings.zQmARbGDPx section.
                SplitTunnelingVM = new Calmedor.ViewModels.Settings.KillSwitch.SplitTunnelingVM((yP51gwTuHJa2g1tvBb0.yBPWaRTbDGP7ntlK3sM)Context.nUUhRXeTBS(), (amEgUVDQHeuBlodV9ik.qDCJwOD68dlfPiCYmZS)Settings.zQmARbGDPx);
                StealthGuardSettingsVM = new Calmedor.ViewModels.Settings.StealthGuardSettingsVM((yP51gwTuHJa2g1tvBb0.yBPWaRTbDGP7ntlK3sM)Context.nUUhRXeTBS(), (amEgUVDQHeuBlodV9ik.qDCJwOD68dlfPiCYmZS)Settings.zQmARbGDPx);
                AutoConnectionVM = new Calmedor.ViewModels.Settings.AutoConnectionVM((xHNTIS7u8Etpj6m6Bjt.ay5t1V7bUANOWYsVu16)Settings.d6VAkoVPrB);
                RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8204));
                RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8224));
                RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8272));
            }
        }

        public System.Collections.Generic.IList<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM> VpnProtocols
        {
            get
            {
                return vpnProtocols;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM> AvailableProtocols
        {
            get
            {
                return availableProtocols;
            }
            private set
            {
                base.SetProperty<System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM>>(ref availableProtocols, value, ResourceHost.ResourceStrings.qoHncRmNvC(8314), null);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM> FallbackProtocols
        {
            get
            {
                return fallbackProtocols;
            }
            private set
            {
                base.SetProperty<System.Collections.ObjectModel.ObservableCollection<VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM>>(ref fallbackProtocols, value, ResourceHost.ResourceStrings.qoHncRmNvC(8354), null);
            }
        }

        /// <summary>
        /// Setting a disabled protocol leaves Settings.j4BAsJNa0D unchanged and, through a queued
        /// action, restores the previous selection.
        /// </summary>
        public VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM SelectedProtocol
        {
            get
            {
                return selectedProtocol;
            }

            set
            {
                if (object.Equals(value, selectedProtocol))
                {
                    return;
                }

                VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM previousProtocol = selectedProtocol;
                // The new value is stored and announced before the Enable check, so a bound
                // control sees the change before any revert.
                selectedProtocol = value;
                base.RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8392));
                // The revert is handed to BeginInvoke on the Current object rather than run
                // inline; it captures the earlier selection and re-raises the same property name.
                Action revertSelection = () => ((cUv5BXEswGtikFgCZS.W9KFthKWqcfO9y0KRZ)rJs4XBcMQQkO5QEubt.f6ys9FwXQ1dnjRfsCC.Current).BeginInvoke(new Action(() =>
                    {
                        selectedProtocol = previousProtocol;
                        RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8392));
                    }));

                if (!value.Enable)
                {
                    revertSelection();
                    return;
                }

                // Only enabled protocols reach this line, so the settings value always names an
                // enabled protocol chosen here.
                Settings.j4BAsJNa0D = value.Protocol;
            }
        }

        public IEnumerable<System.Globalization.CultureInfo> Languages
        {
            get
            {
                // Re-sorted by native name on every read.
                return System.Linq.Enumerable.OrderBy(Calmedor.Common.Localization.XamlLocalization.Languages, e => e.NativeName);
            }
        }

        public CultureInfo SelectedLanguage
        {
            get
            {
                return selectedLanguage;
            }
            // No equality check or notification; the new language is written to Settings and
            // applied at once. SaveSettings later compares the written name with the application
            // settings value to decide whether to reload account data.
            set
            {
                selectedLanguage = value;
                Settings.QdtArJeQBh = value.Name;
                Context.NLHhfiDZYv().SelectLanguage(Settings.QdtArJeQBh);
            }
        }

        public bool IsNotFreeTrial
        {
            get
            {
                return !((agq9bfTXvnCdwG77DMK.SettingsHolder)Context.AppSettings).Settings.X9ONj0JC1p.WGWQBmRZHN;
            }
        }

        public bool UserHasUnlimitedTraffic
        {
            get
            {
                return !Context.AppSettings.Settings.clfNerNmME.HasThirdFlag;
            }
        }

        public ICommand CommandCheckForUpdates
        {
            get
            {
                return commandCheckForUpdates;
            }
        }

        public ICommand CommandTermsOfService
        {
            get
            {
                return commandTermsOfService;
            }
        }

        public ICommand CommandPrivacyPolicy
        {
            get
            {
                return commandPrivacyPolicy;
            }
        }

        public ICommand CommandTrademarks
        {
            get
            {
                return commandTrademarks;
            }
        }

        public ICommand CommandLogout
        {
            get
            {
                return commandLogout;
            }
        }

        public ICommand CommandMoveProtocolToFallback
        {
            get
            {
                return commandMoveProtocolToFallback;
            }
        }

        public ICommand CommandRemoveProtocolFromFallback
        {
            get
            {
                return commandRemoveProtocolFromFallback;
            }
        }

        public ICommand CommandFallbackUp
        {
            get
            {
                return commandFallbackUp;
            }
        }

        public ICommand CommandFallbackDown
        {
            get
            {
                return commandFallbackDown;
            }
        }

        public ICommand CommandRestoreDefaultFallback
        {
            get
            {
                return commandRestoreDefaultFallback;
            }
        }

        public ICommand CommandResetSettings
        {
            get
            {
                return commandResetSettings;
            }
        }

        public ICommand CommandChromeExtension
        {
            get
            {
                return commandChromeExtension;
            }
        }

        public ICommand CommandFirefoxExtension
        {
            get
            {
                return commandFirefoxExtension;
            }
        }

        /// <summary>
        /// Holds an index into the whole Tabs list, hidden entries included.
        /// </summary>
        public int SelectedTab
        {
            get
            {
                return selectedTab;
            }

            set
            {
                base.SetProperty<int>(ref selectedTab, value, ResourceHost.ResourceStrings.qoHncRmNvC(8428), null);
            }
        }

        /// <summary>
        /// Selects the first visible entry for tab; a missing or hidden tab is a no-op. With Tabs
        /// [General (hidden), Protocol], SelectTab(Protocol) sets SelectedTab to 1. The hook runs
        /// only after SelectedTab has changed.
        /// </summary>
        public void SelectTab(Calmedor.ViewModels.Settings.SettingsTab tab)
        {
            var index = Tabs.FindIndex(t => t.Tab == tab && t.IsVisible);
            if (index >= 0)
            {
                SelectedTab = index;
                OnSelectedTabInternalChanged(tab);
            }
        }

        public int SelectedSettingsTab
        {
            get
            {
                return selectedSettingsTab;
            }

            set
            {
                base.SetProperty<int>(ref selectedSettingsTab, value, ResourceHost.ResourceStrings.qoHncRmNvC(8454), null);
            }
        }

        public int SelectedKillSwitchTab
        {
            get
            {
                return selectedKillSwitchTab;
            }

            set
            {
                base.SetProperty<int>(ref selectedKillSwitchTab, value, ResourceHost.ResourceStrings.qoHncRmNvC(8496), null);
            }
        }

        public int SelectedProtocolTab
        {
            get
            {
                return selectedProtocolTab;
            }

            set
            {
                base.SetProperty<int>(ref selectedProtocolTab, value, ResourceHost.ResourceStrings.qoHncRmNvC(8542), null);
            }
        }

        public int SelectedSupportTab
        {
            get
            {
                return selectedSupportTab;
            }

            set
            {
                base.SetProperty<int>(ref selectedSupportTab, value, ResourceHost.ResourceStrings.qoHncRmNvC(8584), null);
            }
        }

        public int SelectedSplitTunnelingTab
        {
            get
            {
                return selectedSplitTunnelingTab;
            }

            set
            {
                base.SetProperty<int>(ref selectedSplitTunnelingTab, value, ResourceHost.ResourceStrings.qoHncRmNvC(8624), null);
            }
        }

        /// <summary>
        /// True only while split tunnelling mode is None; SaveSettings shows a notice when a mode
        /// is set together with either limiting flag. The cast requires SplitTunnelingVM to be the
        /// concrete type.
        /// </summary>
        public bool CanLimitConnectionToVpn
        {
            get
            {
                return ((Calmedor.ViewModels.Settings.KillSwitch.SplitTunnelingVM)(object)SplitTunnelingVM).Mode == SplitTunneling.SplitTunnelingMode.None;
            }
        }

        /// <summary>
        /// Empty hook for subclasses, called by SelectTab after a successful selection.
        /// </summary>
        protected virtual void OnSelectedTabInternalChanged(Calmedor.ViewModels.Settings.SettingsTab e)
        {
        }

        /// <summary>
        /// GetOpenVpnPortRange runs on the thread pool, and the properties are set after the await.
        /// A saved port outside the range is reset to the minimum, not clamped to the nearer end:
        /// with 3000 to 3100, both 443 and 5000 become 3000.
        /// </summary>
        private async Task LoadOpenVpnPortRangeAsync()
        {
            var portRange = await Task.Run<iFIZ4Y78khHOWZT2yHQ.yOE9bQ7DldUlJnu2ptX>(GetOpenVpnPortRange);
            OpenVpnMinPort = portRange.Min;
            OpenVpnMaxPort = portRange.Max;

            var openVpnSettings = (Calmedor.Configuration.OpenVpnSettings)Settings.OpenVpnSettings;
            if (openVpnSettings.Port > portRange.Max || openVpnSettings.Port < portRange.Min)
            {
                log.Debug(string.Format(ResourceHost.ResourceStrings.qoHncRmNvC(22390), openVpnSettings.Port, portRange.Min));
                openVpnSettings.Port = portRange.Min;
            }
        }

        /// <summary>
        /// Leaving the page returns to the main page; the save itself happens in Dispose or Logout.
        /// </summary>
        protected override void OnCommandBack()
        {
            BaseWindowVM.ShowMainPage(false, false);
        }

        /// <summary>
        /// Only raises notifications, so bindings re-read the listed properties from the current
        /// account data.
        /// </summary>
        protected virtual void ApiOnUserInfoChanged(object e, wVTCZHMZEfvfGV1rQ1X.rcyckDMorIDErxyKAGA i)
        {
            RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8678));
            RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8706));
            RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8738));
            RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(8784));
        }

        /// <summary>
        /// Rebuilds the version text from the current version and a resource chosen by the
        /// updater's flag. The Version setter raises no notification, so only UpdateAvailable tells
        /// bindings of the change.
        /// </summary>
        private void OnUpdateStateChanged(object sender, EventArgs e)
        {
            var currentVersion = Context.Version.ToString();
            Calmedor.Common.Localization.ResourceName updateStatus = Context.Updater.UpdateAvailable
                ? Calmedor.Localization.ResourceNames.SettingsWindow_UpdateAvailable
                : Calmedor.Localization.ResourceNames.SettingsWindow_NoUpdateAvailable;

            Version = currentVersion + string.Format(ResourceHost.ResourceStrings.qoHncRmNvC(8834), updateStatus);
            UpdateAvailable = Context.Updater.UpdateAvailable;
        }

        /// <summary>
        /// Mutates Settings in place: blank DNS entries become null, secondary entries move up,
        /// addresses are re-parsed and written in normal form, and list entries are trimmed. It
        /// then hands Settings to the application settings and saves them.
        /// </summary>
        private void SaveSettings()
        {
            // The fallback order is stored as a set built from FallbackProtocols in list order;
            // the Settings setter lists the fallback protocols in that order again.
            Settings.Fq6AeLVc2c = new HashSet<Calmedor.ComLib.VpnProtocol>(FallbackProtocols.Select(p => p.Protocol));

            if (string.IsNullOrWhiteSpace(Settings.Dns))
            {
                Settings.Dns = null;
            }

            if (string.IsNullOrWhiteSpace(Settings.Dns2))
            {
                Settings.Dns2 = null;
            }

            if (string.IsNullOrWhiteSpace(Settings.DnsIPv6))
            {
                Settings.DnsIPv6 = null;
            }

            if (string.IsNullOrWhiteSpace(Settings.Dns2IPv6))
            {
                Settings.Dns2IPv6 = null;
            }

            // An empty primary with a filled secondary is promoted: Dns blank and Dns2 set gives
            // Dns set and Dns2 null, so a lone address always sits in the primary slot.
            if (Settings.Dns == null && Settings.Dns2 != null)
            {
                Settings.Dns = Settings.Dns2;
                Settings.Dns2 = null;
            }

            if (Settings.DnsIPv6 == null && Settings.Dns2IPv6 != null)
            {
                Settings.DnsIPv6 = Settings.Dns2IPv6;
                Settings.Dns2IPv6 = null;
            }

            IPAddress dns = null, dns2 = null, dnsIPv6 = null, dns2IPv6 = null;

            // The non-short-circuit & makes both parse calls run, so dns and dns2 are both filled
            // even when the first fails.
            bool ipv4Valid = Calmedor.Common.NetworkHelper.ParseIP(Settings.Dns, ref dns, AddressFamily.InterNetwork, true) & Calmedor.Common.NetworkHelper.ParseIP(Settings.Dns2, ref dns2, AddressFamily.InterNetwork, false);
            if (ipv4Valid)
            {
                // When both entries parse to the same address, the secondary is cleared so the
                // pair holds no duplicate.
                if (dns.Equals(dns2))
                {
                    dns2 = null;
                }

                Settings.Dns = dns.ToString();
                Settings.Dns2 = (dns2 == null) ? null : dns2.ToString();
            }

            bool ipv6Valid = Calmedor.Common.NetworkHelper.ParseIP(Settings.DnsIPv6, ref dnsIPv6, AddressFamily.InterNetworkV6, true);
            ipv6Valid &= Calmedor.Common.NetworkHelper.ParseIP(Settings.Dns2IPv6, ref dns2IPv6, AddressFamily.InterNetworkV6, false);
            if (ipv6Valid)
            {
                if (dnsIPv6.Equals(dns2IPv6))
                {
                    dns2IPv6 = null;
                }

                Settings.DnsIPv6 = dnsIPv6.ToString();
                Settings.Dns2IPv6 = (dns2IPv6 == null) ? null : dns2IPv6.ToString();
            }

            // If either address family fails to parse while custom DNS is on, custom DNS is
            // switched off and the user is told before the save continues.
            if (!(ipv4Valid & ipv6Valid) && Settings.UseCustomDns)
            {
                Settings.UseCustomDns = false;
                ((ofGwQ6E0jLq3HrE0o4t.nuaM4bEJBsotqvTGhCG)Context.nUUhRXeTBS()).ShowMessageBox(Calmedor.Localization.ResourceNames.Msg_CustomDNSDisabled, Calmedor.Localization.ResourceNames.Common_Notice, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Drops blank lines and trims the rest, completing the raw-text setters, which keep
            // empty lines.
            Settings.meJAEj3Kja = Settings.meJAEj3Kja.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();
            Settings.bg1FtBmRP2 = Settings.bg1FtBmRP2.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();

            var appSettings = (Calmedor.Configuration.Settings)Context.AppSettings.Settings;
            // When appSettings.zRhFj1aOYX(Settings) returns true, the method logs and stops before
            // anything is applied, reloaded or saved, though the normalisation above has already
            // changed Settings.
            if (appSettings.zRhFj1aOYX(Settings))
            {
                log.Debug(ResourceHost.ResourceStrings.qoHncRmNvC(8850));
                return;
            }

            if (Settings.zQmARbGDPx.Mode != SplitTunneling.SplitTunnelingMode.None
                && (Settings.zQmARbGDPx.OTyXeYvYJo || Settings.zQmARbGDPx.LimitAppsToVpn))
            {
                ((ofGwQ6E0jLq3HrE0o4t.nuaM4bEJBsotqvTGhCG)Context.nUUhRXeTBS()).ShowMessageBox(Calmedor.Localization.ResourceNames.Msg_SplitTunnelWillBeIgnored, Calmedor.Localization.ResourceNames.Common_Notice, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Both flags are computed before appSettings.EuQFysCbxy(Settings) is called, so they
            // compare against the values held before that call. The lists are compared as joined
            // text, so a change in entry order also counts.
            bool languageChanged = appSettings.nDiOGmEwNO != Settings.QdtArJeQBh;
            bool reconnectRequired = appSettings.Dns != Settings.Dns
                || appSettings.Dns2 != Settings.Dns2
                || appSettings.DnsIPv6 != Settings.DnsIPv6
                || appSettings.Dns2IPv6 != Settings.Dns2IPv6
                || appSettings.LimitConnectionToVpn != Settings.LimitConnectionToVpn
                || string.Join(Environment.NewLine, appSettings.wuWOD8WQ49) != string.Join(Environment.NewLine, Settings.meJAEj3Kja)
                || string.Join(Environment.NewLine, appSettings.uEjNJ55NBI) != string.Join(Environment.NewLine, Settings.bg1FtBmRP2)
                || appSettings.UseFastProxy != Settings.UseFastProxy
                || appSettings.KH7NAqLvgo.Mode != Settings.zQmARbGDPx.Mode;

            appSettings.EuQFysCbxy(Settings);
            ((apKrobwQkdHje9GCPMX.A1WQsxw6yhdVrRBhnGU)(object)KillSwitchScriptsVM).BJMLwtBidW();

            if (languageChanged)
            {
                ((TOIpUETvtbs0ls3iOZP.TZHH9cTdDIgsspIxaHo)Context.AccountDataLoader).teZ4MsS33Ac(false, true, 0);
            }

            if (reconnectRequired)
            {
                // Called only when a DNS, kill switch list, fast proxy, limit flag or split
                // tunnelling mode value differs.
                appSettings.vPFFPDT2iB();
            }

            // Service settings are applied before the settings holder is saved, and both run on
            // every path that gets this far.
            Context.ApplyServiceInterfaceSettings();
            ((agq9bfTXvnCdwG77DMK.SettingsHolder)Context.AppSettings).Save();
        }

        private void OnApplicationExit(object e, EventArgs i)
        {
            Dispose();
        }

        /// <summary>
        /// The base class is disposed first, then pending edits are saved unless Logout already did
        /// so. Each protocol view model is disposed, and the same handler delegates are handed back
        /// to the user-info source, the updater and the Current object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (!settingsSaved)
                {
                    SaveSettings();
                }

                foreach (VpnApp.Theme.Contracts.SettingsPage.IVpnProtocolVM protocol in VpnProtocols)
                {
                    protocol.Dispose();
                }

                ((Calmedor.Configuration.Settings)Context.AppSettings.Settings).QVqqf9nmnN(new EventHandler<wVTCZHMZEfvfGV1rQ1X.rcyckDMorIDErxyKAGA>(ApiOnUserInfoChanged));
                Context.Updater.vIR4MOCVRvj(new EventHandler(OnUpdateStateChanged));
                ((cUv5BXEswGtikFgCZS.W9KFthKWqcfO9y0KRZ)rJs4XBcMQQkO5QEubt.f6ys9FwXQ1dnjRfsCC.Current).e9Lh60shDG(new EventHandler(OnApplicationExit));
            }
        }

        /// <summary>
        /// Relays one child property change under this view model's own name, the same one the
        /// SplitTunnelingVM setter raises.
        /// </summary>
        private void OnSplitTunnelingPropertyChanged(object e, PropertyChangedEventArgs i)
        {
            if (i.PropertyName == ResourceHost.ResourceStrings.qoHncRmNvC(8918))
            {
                RaisePropertyChanged(ResourceHost.ResourceStrings.qoHncRmNvC(7950));
            }
        }

        /// <summary>
        /// Refreshes the app icon from whichever Settings object is current when the event fires.
        /// </summary>
        private void OnSettingsChanged(object e, EventArgs i)
        {
            BaseWindowVM.RefreshAppIcon(Settings);
        }

        /// <summary>
        /// Runs on a worker thread through LoadOpenVpnPortRangeAsync. Any exception from the lookup
        /// gives the fixed range 3000 to 3100 instead of propagating.
        /// </summary>
        private iFIZ4Y78khHOWZT2yHQ.yOE9bQ7DldUlJnu2ptX GetOpenVpnPortRange()
        {
            iFIZ4Y78khHOWZT2yHQ.yOE9bQ7DldUlJnu2ptX portRange;
            try
            {
                portRange = Context.bwWhpIC9UD().eEZ4alspngj().OBxQYJnjUf.YVdQyZn4kq;
            }
            catch (Exception)
            {
                portRange = new iFIZ4Y78khHOWZT2yHQ.yOE9bQ7DldUlJnu2ptX();
                portRange.Min = 3000;
                portRange.Max = 3100;
            }

            return portRange;
        }

        /// <summary>
        /// Static and ignores its parameter; it only shows the trademarks text in a message box.
        /// </summary>
        private static void ShowTrademarks(object parameter)
        {
            p3qVZ4EWdxl8KEa4fqW.FG1wdEEhP79vXHUsW2N.UQark3OQWA(Calmedor.Localization.ResourceNames.Trademarks_Text, Calmedor.Localization.ResourceNames.Common_Trademarks, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private static int GetProtocolSortKey(y4C1Wkw8bPsnrdmEmOB.pD8kNtwDGbjgTQEJTEE protocol)
        {
            return protocol.IXjT4n0CYB();
        }

        /// <summary>
        /// Entries start visible; SelectTab skips hidden ones, and changing IsVisible raises no
        /// notification.
        /// </summary>
        protected class SettingsTabItem
        {
            private readonly Calmedor.ViewModels.Settings.SettingsTab tab;
            private bool isVisible;

            public SettingsTabItem(Calmedor.ViewModels.Settings.SettingsTab tab)
            {
                this.tab = tab;
                IsVisible = true;
            }

            public Calmedor.ViewModels.Settings.SettingsTab Tab
            {
                get
                {
                    return tab;
                }
            }

            public bool IsVisible
            {
                get
                {
                    return isVisible;
                }

                set
                {
                    isVisible = value;
                }
            }
        }

        /// <summary>
        /// Both public fields must be set before any method that uses them runs. Being nested, it
        /// can call the owner's private SaveSettings and set settingsSaved.
        /// </summary>
        private sealed class ProtocolCommandHandler
        {
            public e0WZnljn7b7xTnx0po.IConnectionViewModel connectionViewModel;
            public SettingsViewModelBase owner;

            internal y4C1Wkw8bPsnrdmEmOB.pD8kNtwDGbjgTQEJTEE CreateProtocolVM(Calmedor.ComLib.VpnProtocol protocol)
            {
                return new y4C1Wkw8bPsnrdmEmOB.pD8kNtwDGbjgTQEJTEE(protocol, connectionViewModel);
            }

            /// <summary>
            /// Passes true and the owner's current Settings object to the updater.
            /// </summary>
            internal void CheckForUpdates(object parameter)
            {
                ((aOSge9THdAKgMrDWb2b.YTYqr0Ti5KrGXsJVj0R)owner.Context.Updater).r7R4Md3mfI7(true, owner.Settings);
            }

            internal void OpenTermsOfService(object parameter)
            {
                ((AnvqDJTZcVLBTf907eA.SettingsBase)owner.Context.CuXhcbn25M()).nrT4MXn6oUI(xSgFspTQ71ecvRProOT.NotificationKind.TermsOfService, null);
            }

            internal void OpenPrivacyPolicy(object parameter)
            {
                ((AnvqDJTZcVLBTf907eA.SettingsBase)owner.Context.CuXhcbn25M()).nrT4MXn6oUI(xSgFspTQ71ecvRProOT.NotificationKind.PrivacyPolicy, null);
            }

            /// <summary>
            /// Saves first and sets settingsSaved, so Dispose does not save again after logout.
            /// </summary>
            internal void Logout(object parameter)
            {
                owner.SaveSettings();
                owner.settingsSaved = true;
                connectionViewModel.Logout();
            }

            internal void DisableCommandBack(object e, EventArgs i)
            {
                owner.CanCommandBack = false;
            }

            internal void EnableCommandBack(object e, EventArgs i)
            {
                owner.CanCommandBack = true;
            }

            /// <summary>
            /// The parameter must be the concrete protocol view model type or the cast throws; the
            /// protocol is appended to the end of FallbackProtocols.
            /// </summary>
            internal void MoveProtocolToFallback(object parameter)
            {
                var protocol = (y4C1Wkw8bPsnrdmEmOB.pD8kNtwDGbjgTQEJTEE)parameter;
                owner.AvailableProtocols.Remove(protocol);
                owner.FallbackProtocols.Add(protocol);
            }

            internal void RemoveProtocolFromFallback(object parameter)
            {
                var protocol = (y4C1Wkw8bPsnrdmEmOB.pD8kNtwDGbjgTQEJTEE)parameter;
                owner.FallbackProtocols.Remove(protocol);
                owner.AvailableProtocols.Add(protocol);
            }

            /// <summary>
            /// The index &gt; 0 guard makes the first item a no-op. With [A, B, C], moving B gives
            /// [B, A, C].
            /// </summary>
            internal void MoveFallbackUp(object parameter)
            {
                var protocol = (y4C1Wkw8bPsnrdmEmOB.pD8kNtwDGbjgTQEJTEE)parameter;
                int index = owner.FallbackProtocols.IndexOf(protocol);
                if (index > 0)
                {
                    owner.FallbackProtocols.RemoveAt(index);
                    owner.FallbackProtocols.Insert(index - 1, protocol);
                }
            }

            /// <summary>
            /// The last item stays where it is. With [A, B, C], moving B gives [A, C, B].
            /// </summary>
            internal void MoveFallbackDown(object parameter)
            {
                var protocol = (y4C1Wkw8bPsnrdmEmOB.pD8kNtwDGbjgTQEJTEE)parameter;
                int index = owner.FallbackProtocols.IndexOf(protocol);
                if (index < owner.FallbackProtocols.Count - 1)
                {
                    owner.FallbackProtocols.RemoveAt(index);
                    owner.FallbackProtocols.Insert(index + 1, protocol);
                }
            }

            /// <summary>
            /// Every enabled protocol except the first in VpnProtocols goes back to Available in
            /// VpnProtocols order, and Fallback is emptied. Settings picks this up only on the next
            /// SaveSettings.
            /// </summary>
            internal void RestoreDefaultFallback(object parameter)
            {
                owner.AvailableProtocols.Clear();
                foreach (var protocol in owner.VpnProtocols.Skip(1).Where(p => p.Enable))
                {
                    owner.AvailableProtocols.Add(protocol);
                }

                owner.FallbackProtocols.Clear();
            }

            internal void OpenChromeExtension(object parameter)
            {
                ((AnvqDJTZcVLBTf907eA.SettingsBase)owner.Context.CuXhcbn25M()).nrT4MXn6oUI(xSgFspTQ71ecvRProOT.NotificationKind.ChromeExtension, null);
            }

            internal void OpenFirefoxExtension(object parameter)
            {
                owner.Context.CuXhcbn25M().nrT4MXn6oUI(xSgFspTQ71ecvRProOT.NotificationKind.FirefoxExtension, null);
            }

            /// <summary>
            /// Only the language is carried over to the new default object. Assigning it through
            /// the Settings setter rebuilds the lists and child view models and refreshes the icon,
            /// but nothing is persisted until SaveSettings.
            /// </summary>
            internal void ResetSettings(object parameter)
            {
                var defaultSettings = new dIh6do85lM5yqpQRfYD.TrayIconSettings();
                defaultSettings.QdtArJeQBh = owner.Settings.QdtArJeQBh;
                owner.Settings = defaultSettings;
            }
        }
    }
}
