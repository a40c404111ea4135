using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using App.AutoConnect;
using App.ConnectionLog;
using App.ContactSupport;
using App.KillSwitch;
using App.Multihop;
using App.Navigation;
using VpnApp.Theme.Contracts.SettingsPage;

namespace App.Settings
{
    /// <summary>
    /// Settings view model covering account, protocols with fallback order, language, lab features,
    /// split tunnelling, kill switch, support and logs.
    /// </summary>
    public interface ISettingsVM
    {
        bool ShowSetAccountCredentialsTab { get; }

        ICommand CommandSetMyCredentials { get; }

        ICommand CommandCheckForUpdates { get; }
        ICommand CommandTermsOfService { get; }
        ICommand CommandPrivacyPolicy { get; }
        ICommand CommandTrademarks { get; }
        ICommand CommandLogout { get; }

        /// <summary>
        /// Protocols are moved between AvailableProtocols and FallbackProtocols; FallbackUp and
        /// FallbackDown change their order in the fallback list.
        /// </summary>
        ICommand CommandMoveProtocolToFallback { get; }
        ICommand CommandRemoveProtocolFromFallback { get; }
        ICommand CommandFallbackUp { get; }
        ICommand CommandFallbackDown { get; }
        /// <summary>
        /// Puts the fallback protocol list back to its default.
        /// </summary>
        ICommand CommandRestoreDefaultFallback { get; }


        ICommand CommandResetSettings { get; }

        ICommand CommandChromeExtension { get; }
        ICommand CommandFirefoxExtension { get; }

        ICommand CommandFastProxyFeedback { get; }
        ICommand CommandFastProxyLearnMore { get; }

        bool ShowAdvancedSettings { get; set; }

        /// <summary>
        /// Whether to display settings specific to Windows 8 or greater.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show settings for windows8 or greater]; otherwise, <c>false</c>.
        /// </value>
        bool ShowSettingsForWindows8OrGreater { get; }

        /// <summary>
        /// The Selected...Tab values are tab indexes used to bind each tab control.
        /// </summary>
        int SelectedTab { get; set; }
        int SelectedSettingsTab { get; set; }
        int SelectedLabTab { get; set; }
        int SelectedSplitTunnelingTab { get; set; }
        int SelectedSupportTab { get; set; }
        int SelectedProtocolTab { get; set; }
        int SelectedKillSwitchTab { get; set; }

        /// <summary>
        /// Indicates whether the user has unlimited traffic.
        /// </summary>
        /// <value>
        /// <c>true</c> if user has unlimited traffic; otherwise, <c>false</c>.
        /// </value>
        bool UserHasUnlimitedTraffic { get; }

        /// <summary>
        /// Indicates whether the user is not on a free trial.
        /// </summary>
        /// <value>
        /// <c>true</c> if the user is not a free trial user; otherwise, <c>false</c>.
        /// </value>
        bool IsNotFreeTrial { get; }

        /// <summary>
        /// Says whether connections can be limited to the VPN.
        /// </summary>
        bool CanLimitConnectionToVpn { get; }

        IEnumerable<System.Globalization.CultureInfo> Languages { get; }
        System.Globalization.CultureInfo SelectedLanguage { get; set; }

        IMultihopVM Multihop { get; }
        bool ThereAreLabFeatures { get; }

        bool CanUseMultihop { get; }
        
        bool CanUseFastProxy { get; }

        IAutoConnectionVM AutoConnectionVM { get; }

        App.SplitTunneling.IFirewallSettings SplitTunnelingVM { get; }
        App.Firewall.IFirewallSettings StealthGuardSettingsVM { get; }

        ISupportTicket ContactSupportVM { get; }
        IKillSwitch KillSwitchScriptsVM { get; }

        ILogSession ConnectionLogVM { get; }

        INavigationCommands NavigationVM { get; }

        /// <summary>
        /// VpnProtocols is the full list, and AvailableProtocols and FallbackProtocols are its two
        /// bindable groups.
        /// </summary>
        IList<IVpnProtocolVM> VpnProtocols { get; }
        ObservableCollection<IVpnProtocolVM> AvailableProtocols { get; }
        ObservableCollection<IVpnProtocolVM> FallbackProtocols { get; }
        IVpnProtocolVM SelectedProtocol { get; set; }

        /// <summary>
        /// The allowed range for the OpenVPN port runs from OpenVpnMinPort to OpenVpnMaxPort.
        /// </summary>
        int OpenVpnMinPort { get; }
        int OpenVpnMaxPort { get; }

        bool UpdateAvailable { get; }
        string Version { get; }

        string AppName { get; }
        string Copyright { get; }

        string AccountExpirationDate { get; }
        
        string Username { get; }
        string AccountType { get; }

        /// <summary>
        /// The total amount of user traffic.
        /// </summary>
        string UserTraffic { get; }

        /// <summary>
        /// The kill switch whitelist as raw editable text.
        /// </summary>
        string KillSwitchWhitelistRaw { get; set; }
        /// <summary>
        /// These untyped lists supply the choices for the matching combo boxes.
        /// </summary>
        IEnumerable AvailableOpenVpnAdapters { get; }
        IEnumerable AvailableOpenVpnProtocols { get; }
        IEnumerable AvailableBestLocationModes { get; }
        IEnumerable AvailableServerIpVersions { get; }
    }
}
