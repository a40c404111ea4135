/*
 * Shared split-tunneling contract with add and remove commands, an observable app list and a
 * selected app.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using VpnApp.Theme.Contracts.SettingsPage;

namespace daNcYkxVv14t8pV792M;

public interface ISplitTunnelingBaseViewModel : INotifyPropertyChanged
{
    ICommand CommandAddApp { get; }

    ICommand CommandRemoveApp { get; }

    ObservableCollection<ISplitTunnelingApplicationInfoVM> Apps { get; }

    /// <summary>
    /// Typed as object, so any selection value can bind.
    /// </summary>
    object SelectedApp { get; set; }
}
