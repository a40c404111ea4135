using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using App.Commands;
using App.Localization;
using Calmedor.Localization;
using Projects;
using SplitTunneling;
using SplitTunnelingApp;
using VpnApp.Theme.Contracts.SettingsPage;
using WindowDialogs;

namespace Calmedor.ViewModels.Settings
{
    /// <summary>
    /// One of the settings' app lists (split tunnelling's allowed or excluded apps, the apps
    /// limited to the VPN): add picks apps in the app picker and keeps those not listed yet,
    /// remove drops the selected one. The list in the settings is changed in place.
    /// </summary>
    internal class AppListVM : ObservableViewModel, IListScreen
    {
        private readonly IWindowDialogs dialogs;
        private readonly List<WorkspaceItem> entries;
        private object selectedApp;

        public AppListVM(IWindowDialogs dialogs, List<WorkspaceItem> entries)
        {
            this.dialogs = dialogs;
            this.entries = entries;
            Apps = new ObservableCollection<ISplitTunnelingApplicationInfoVM>(entries.Select(e => new SplitTunnelingAppViewModel(e)));
            CommandAdd = new RelayCommand(o => Add());
            CommandRemove = new RelayCommand(o => Remove(), () => SelectedApp != null);
        }

        public ObservableCollection<ISplitTunnelingApplicationInfoVM> Apps { get; }

        public object SelectedApp
        {
            get => selectedApp;
            set => SetProperty(ref selectedApp, value);
        }

        public ICommand CommandAdd { get; }

        public ICommand CommandRemove { get; }

        public bool IsEmptyList => entries.Count == 0;

        private void Add()
        {
            var chosen = dialogs.ShowManageSplitTunnelingAppsWindow(ResourceNames.ManageSplitTunnelingAppsWindow_Title.ToString(), Apps)
                .OfType<SplitTunnelingAppInfoBase>().Select(a => a.GetEntry()).ToList();
            foreach (var entry in chosen.Where(e => !entries.Contains(e)))
            {
                entries.Add(entry);
                Apps.Add(new SplitTunnelingAppViewModel(entry));
            }
            RaisePropertyChanged(nameof(IsEmptyList));
        }

        private void Remove()
        {
            if (!(SelectedApp is SplitTunnelingAppInfoBase app))
                return;
            entries.Remove(app.GetEntry());
            Apps.Remove(app);
            SelectedApp = null;
            RaisePropertyChanged(nameof(IsEmptyList));
        }
    }
}
