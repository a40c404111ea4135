/*
 * Server list view-model contract. It exposes a filterable collection of named items and tab modes
 * for all, streaming, favorites and multihop. It also holds the current item and commands for
 * switching modes, toggling favorites, sorting and navigation.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using App.Navigation;
using App.Servers.Items;
using App.Servers.Sorting;

namespace App.Servers
{
    public interface IServerListVM
    {
        /// <summary>
        /// Writable sort mode, kept beside the read-only SortMode and its string form.
        /// </summary>
        SortMode SortModeTemp { get; set; }
        bool CanSort { get; }
        bool StreamingIsNotEmpty { get; }
        object TagModeAll { get; }
        object TagModeStreaming { get; }
        object TagModeFavorites { get; }
        bool ShowEmptyFavorites { get; }
        bool ShowEmptySearchResult { get; }
        bool OpenEditCustom { get; }
        bool OnlyAll { get; }
        object TagModeMultihop { get; }
        bool ShowMultihopTab { get; }
        ICommand CommandChangeModeToMultihop { get; }
        string ServersFilter { get; set; }
        INamedItem Current { get; }

        /// <summary>
        /// Current is read-only, so changes go through this method, and the caller supplies its
        /// notify flag.
        /// </summary>
        void SetCurrent(INamedItem item, bool notify);

        SortMode SortMode { get; }
        string SortModeAsString { get; }
        /// <summary>
        /// Because this is an ObservableCollection, in-place additions and removals raise
        /// CollectionChanged for the bound view.
        /// </summary>
        ObservableCollection<INamedItem> Servers { get; }
        ICommand CommandChangeDefaultServer { get; }
        ICommand CommandUpgradeAccount { get; }
        ICommand CommandChangeModeToAll { get; }
        ICommand CommandChangeModeToStreaming { get; }
        ICommand CommandChangeModeToFavorites { get; }
        ICommand CommandChangeFavorite { get; }
        ICommand CommandShowHideChildren { get; }
        ICommand CommandApplySorting { get; }
        ICommand CommandBack { get; }
        ICommand CommandOpenCurrent { get; }
        INavigationCommands NavigationVM { get; }
    }
}
