using App.Localization;
using SplitTunnelSettings;
using WindowDialogs;

namespace Calmedor.ViewModels.Settings
{
    /// <summary>
    /// The Stealth Guard (firewall) tab: one of three choices, off, every connection limited to the
    /// VPN, or only the listed apps limited to it, with that app list.
    /// </summary>
    internal class StealthGuardSettingsVM : ObservableViewModel, App.Firewall.IFirewallSettings
    {
        private readonly SplitTunnelRules rules;

        public StealthGuardSettingsVM(IWindowDialogs dialogs, SplitTunnelRules rules)
        {
            this.rules = rules;
            LimitAppsToVpnVM = new AppListVM(dialogs, rules.LimitToVpn);
        }

        public bool DisableStealthGuard
        {
            get => !rules.LimitConnectivityToVpn && !rules.LimitAppsToVpn;
            set
            {
                if (value)
                    Choose(false, false);
            }
        }

        /// <summary>
        /// Like the other two choices, only choosing it counts: the radio button that another choice
        /// clears changes nothing.
        /// </summary>
        public bool FirewallOn
        {
            get => rules.LimitConnectivityToVpn;
            set
            {
                if (value)
                    Choose(true, false);
            }
        }

        public bool LimitAppsToVpn
        {
            get => rules.LimitAppsToVpn;
            set
            {
                if (value)
                    Choose(false, true);
            }
        }

        public IListScreen LimitAppsToVpnVM { get; }

        private void Choose(bool limitConnectivity, bool limitApps)
        {
            rules.LimitConnectivityToVpn = limitConnectivity;
            rules.LimitAppsToVpn = limitApps;
            RaisePropertyChanged(nameof(DisableStealthGuard));
            RaisePropertyChanged(nameof(FirewallOn));
            RaisePropertyChanged(nameof(LimitAppsToVpn));
        }
    }
}
