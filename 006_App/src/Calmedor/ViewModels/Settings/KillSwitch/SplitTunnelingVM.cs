using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using App.Localization;
using Calmedor.ComLib;
using SplitTunnelSettings;
using VpnApp.Theme.Contracts.SettingsPage;
using WindowDialogs;

namespace Calmedor.ViewModels.Settings.KillSwitch
{
    /// <summary>
    /// The split tunnelling tab: the mode (none, only the listed apps use the VPN, the listed apps
    /// bypass it), the app list of that mode and the IP ranges kept out of the tunnel, one per line.
    /// Edits go to the settings copy the settings page holds.
    /// </summary>
    internal class SplitTunnelingVM : ObservableViewModel, App.SplitTunneling.IFirewallSettings
    {
        private readonly IWindowDialogs dialogs;
        private readonly SplitTunnelRules rules;
        private AppListVM list;

        public SplitTunnelingVM(IWindowDialogs dialogs, SplitTunnelRules rules)
        {
            this.dialogs = dialogs;
            this.rules = rules;
            list = CreateList();
        }

        public SplitTunnelMode Mode
        {
            get => rules.Mode;
            set
            {
                if (rules.Mode == value)
                    return;
                rules.Mode = value;
                list = CreateList();
                // The page refreshes what depends on the mode (limit to VPN) on this name.
                RaisePropertyChanged(nameof(Mode));
                RaisePropertyChanged(string.Empty);
            }
        }

        public ObservableCollection<ISplitTunnelingApplicationInfoVM> Apps => list.Apps;

        public object SelectedApp
        {
            get => list.SelectedApp;
            set => list.SelectedApp = value;
        }

        public ICommand CommandAdd => list.CommandAdd;

        public ICommand CommandRemove => list.CommandRemove;

        public string ExcludeIPRangesRaw
        {
            get => string.Join(Environment.NewLine, rules.ExcludeIPRanges);
            set => rules.ExcludeIPRanges = (value ?? string.Empty)
                .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        public bool IsAppsVisible => Mode != SplitTunnelMode.None;

        public bool IsEmptyBlacklistedVisible => Mode == SplitTunnelMode.Blacklisted && list.IsEmptyList;

        public bool IsEmptyWhitelistedVisible => Mode == SplitTunnelMode.Whitelisted && list.IsEmptyList;

        public bool IsModeNoneChecked
        {
            get => Mode == SplitTunnelMode.None;
            set { if (value) Mode = SplitTunnelMode.None; }
        }

        public bool IsModeWhitelistedChecked
        {
            get => Mode == SplitTunnelMode.Whitelisted;
            set { if (value) Mode = SplitTunnelMode.Whitelisted; }
        }

        public bool IsModeBlacklistedChecked
        {
            get => Mode == SplitTunnelMode.Blacklisted;
            set { if (value) Mode = SplitTunnelMode.Blacklisted; }
        }

        private AppListVM CreateList()
        {
            var created = new AppListVM(dialogs, Mode == SplitTunnelMode.Whitelisted ? rules.Whitelisted : rules.Blacklisted);
            created.PropertyChanged += OnListChanged;
            return created;
        }

        private void OnListChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(IsEmptyBlacklistedVisible));
            RaisePropertyChanged(nameof(IsEmptyWhitelistedVisible));
            RaisePropertyChanged(nameof(SelectedApp));
        }
    }
}
