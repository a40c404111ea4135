/*
 * Defines what a settings view binds to. That covers commands for updates, legal pages, logout,
 * fallback protocol handling, reset and browser extensions, plus tab selections, account details,
 * language choice and nested view models for auto-connection, split tunneling, stealth settings,
 * support, kill switch scripts, the connection log and navigation. Protocol state comes as three
 * collections (all protocols, available ones and the fallback list) with one selected protocol.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using VpnApp.Theme.Contracts.SettingsPage;

namespace App.ViewModels.Contracts
{
    /// <summary>
    /// Interface for the settings view model.
    /// </summary>
    public interface IMainViewModel
    {
        #region Commands

        ICommand CommandCheckForUpdates { get; }
        ICommand CommandTermsOfService { get; }
        ICommand CommandPrivacyPolicy { get; }
        ICommand CommandTrademarks { get; }

        ICommand CommandLogout { get; }

        ICommand CommandMoveProtocolToFallback { get; }
        ICommand CommandRemoveProtocolFromFallback { get; }
        ICommand CommandFallbackUp { get; }
        ICommand CommandFallbackDown { get; }
        ICommand CommandRestoreDefaultFallback { get; }

        ICommand CommandResetSettings { get; }

        ICommand CommandChromeExtension { get; }
        ICommand CommandFirefoxExtension { get; }

        #endregion

        #region Properties

        /// <summary>
        /// ShowAdvancedSettings can be set from the view; ShowOpenVpnAdapterSettings has only a
        /// getter.
        /// </summary>
        bool ShowAdvancedSettings { get; set; }
        bool ShowOpenVpnAdapterSettings { get; }
        /// <summary>
        /// Each tab property is an int index with a setter, so the view can both read and change
        /// the active tab.
        /// </summary>
        int SelectedTab { get; set; }
        int SelectedSettingsTab { get; set; }
        int SelectedSplitTunnelingTab { get; set; }
        int SelectedSupportTab { get; set; }
        int SelectedProtocolTab { get; set; }
        int SelectedKillSwitchTab { get; set; }

        bool UserHasUnlimitedTraffic { get; }

        bool IsNotFreeTrial { get; }

        bool CanLimitConnectionToVpn { get; }

        /// <summary>
        /// Gets the list of supported languages.
        /// </summary>
        IEnumerable<CultureInfo> Languages { get; }

        /// <summary>
        /// Gets or sets the selected language.
        /// </summary>
        CultureInfo SelectedLanguage { get; set; }

        /// <summary>
        /// Nested view models are exposed through getters only; callers cannot replace them through
        /// this interface.
        /// </summary>
        JefuYWxh8ZrAukPNhn2.IAutoConnectionViewModel AutoConnectionVM { get; }

        qOSGtUaEH8Dbx5MVjgF.ISplitTunnelingViewModel SplitTunnelingVM { get; }

        QuNqhdaXKj4GQjCIDV7.IStealthGuardSettingsViewModel StealthGuardSettingsVM { get; }

        BDdyxWxutS6PWLiW4CQ.IContactSupportViewModel ContactSupportVM { get; }

        TqyAg4xo5hFXPboaONL.IKillSwitchScriptsViewModel KillSwitchScriptsVM { get; }

            ugI7hxxmwpt01RKr28K.IConnectionLogViewModel ConnectionLogVM { get; }

        PyX6LXxAhRulm9hDGMW.INavigationViewModel NavigationVM { get; }

        /// <summary>
        /// VpnProtocols is a plain IList, so adding or removing items raises no change
        /// notification, unlike the two ObservableCollection properties below, which bound lists
        /// track automatically.
        /// </summary>
        IList<IVpnProtocolVM> VpnProtocols { get; }

        ObservableCollection<IVpnProtocolVM> AvailableProtocols { get; }

        ObservableCollection<IVpnProtocolVM> FallbackProtocols { get; }

        IVpnProtocolVM SelectedProtocol { get; set; }

        /// <summary>
        /// The OpenVPN port bounds are two getter-only ints that the view reads but cannot set.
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

        string UserTraffic { get; }

        string KillSwitchWhitelistRaw { get; set; }

        /// <summary>
        /// Available network adapters.
        /// </summary>
        IEnumerable AvailableOpenVpnAdapters { get; }

        /// <summary>
        /// Like the adapter list, these are untyped IEnumerable values, so bindings receive each
        /// item as object.
        /// </summary>
        IEnumerable AvailableOpenVpnProtocols { get; }

        IEnumerable AvailableBestLocationModes { get; }

        IEnumerable AvailableServerIpVersions { get; }

        #endregion
    }
}
