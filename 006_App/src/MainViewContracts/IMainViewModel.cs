/*
 * Exposes to a view the commands, tab selections, account and app details, protocol lists and
 * child view models of the app's settings and account screens. Commands are read-only ICommand
 * properties, so a view can invoke them but not replace them. Settable members such as the tab
 * indices, language, selected protocol and whitelist let the view push changes back. Child view
 * models cover auto-connection, split tunneling, stealth guard, support, kill-switch scripts,
 * connection log and navigation, and the implementer owns them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using CHAvOd5tNvxJJhJCwiA;
using f6mv5W5pC9pWn9oBiYX;
using hFb24t53fKQuo2jDD1j;
using Ku8hee58VQlLL1raLGK;
using MZmr8N5nYqulhI0E3l0;
using Ok2EdN5PfW7f6FxO9g1;
using StealthGuardContracts;
using VpnApp.Theme.Contracts.SettingsPage;

namespace MainViewContracts
{
    public interface IMainViewModel
    {
        ICommand CommandCheckForUpdates { get; }

        ICommand CommandTermsOfService { get; }

        ICommand CommandPrivacyPolicy { get; }

        ICommand CommandShowPremiumPricing { get; }

        ICommand CommandLogout { get; }

        /// <summary>
        /// This and the next four commands act on protocol ordering, which is exposed through the
        /// AvailableProtocols and FallbackProtocols collections below.
        /// </summary>
        ICommand CommandMoveProtocolToFallback { get; }

        ICommand CommandRemoveProtocolFromFallback { get; }

        ICommand CommandFallbackUp { get; }

        ICommand CommandFallbackDown { get; }

        ICommand CommandRestoreDefaultFallback { get; }

        ICommand CommandResetSettings { get; }

        ICommand CommandChromeExtension { get; }

        ICommand CommandFirefoxExtension { get; }

        bool ShowAdvancedSettings { get; set; }

        bool IsInformationTabSelected { get; }

        /// <summary>
        /// Tab selections are plain int indices with setters, and this contract does not limit them
        /// to any range.
        /// </summary>
        int SelectedTab { get; set; }

        int SelectedSettingsTab { get; set; }

        int SelectedSplitTunnelingTab { get; set; }

        int SelectedSupportTab { get; set; }

        int SelectedProtocolTab { get; set; }

        int SelectedKillSwitchTab { get; set; }

        bool UserHasUnlimitedTraffic { get; }

        bool IsNotFreeTrial { get; }

        bool ShowUpgradeToPremiumLogo { get; }

        bool CanLimitConnectionToVpn { get; }

        IEnumerable<CultureInfo> Languages { get; }

        CultureInfo SelectedLanguage { get; set; }

        AutoConnectionViewModel AutoConnectionVM { get; }

        SplitTunnelingViewModel SplitTunnelingVM { get; }

        IStealthGuardSettings StealthGuardSettingsVM { get; }

        ContactSupportViewModel ContactSupportVM { get; }

        KillSwitchScriptsViewModel KillSwitchScriptsVM { get; }

        ConnectionLogViewModel ConnectionLogVM { get; }

        NavigationViewModel NavigationVM { get; }

        /// <summary>
        /// The protocols come as one plain IList and two ObservableCollections, and only the
        /// ObservableCollections raise change notifications when items are added, removed or moved.
        /// </summary>
        IList<IVpnProtocolVM> VpnProtocols { get; }

        ObservableCollection<IVpnProtocolVM> AvailableProtocols { get; }

        ObservableCollection<IVpnProtocolVM> FallbackProtocols { get; }

        /// <summary>
        /// Because this property is settable, the view can change the chosen protocol as well as
        /// read it.
        /// </summary>
        IVpnProtocolVM SelectedProtocol { get; set; }

        /// <summary>
        /// Both OpenVPN port bounds are read-only ints, and this contract does not itself guarantee
        /// that the minimum is not above the maximum.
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

        /// <summary>
        /// The whitelist is a single raw string with a setter, and any parsing or format is left to
        /// the implementer.
        /// </summary>
        string KillSwitchWhitelistRaw { get; set; }

        /// <summary>
        /// These two lists are non-generic IEnumerable, so their item types are not known at
        /// compile time and consumers must cast.
        /// </summary>
        IEnumerable AvailableOpenVpnAdapters { get; }

        IEnumerable AvailableOpenVpnProtocols { get; }
    }
}
