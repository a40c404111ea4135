/*
 * Contract for an app-selection view model: an observable app list, select-all and add-app
 * commands, title and subtitle text, and busy and Windows-app flags.
 */
namespace AppSelection {
    using System.Windows.Input;
    using System.Collections.ObjectModel;
    using nxnWo5rv139m1wcZ61K;

    public interface IAppSelectionViewModel {
        ICommand CommandSelectAll { get; }
        ICommand CommandAddAnotherApp { get; }
        bool IsBusy { get; }
        bool CanShowWindowsApps { get; }
        string Title { get; }
        string SubTitle { get; }
        bool ShowWindowsApps { get; set; }
        ObservableCollection<AppItem> Apps { get; }
    }

}
