/*
 * Describes the server list screen. It has a read-only list of servers and a current one, commands
 * to switch list modes, toggle favorites, expand children, sort and navigate back, plus a settable
 * text filter and flags for empty states.
 */
using System.Collections.Generic;
using System.Windows.Input;
using nojc7bauMNhGwYidSDw;
using PyX6LXxAhRulm9hDGMW;
using XTkIU7aAO4Ssu8ITThf;

namespace oaM8X9ahDduVXgJ9A7Q;

public interface IServerListViewModel
{
    #region Commands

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

    #endregion

    IReadOnlyList<IServerItem> Servers { get; }

    IServerItem Current { get; }

    /// <summary>
    ///     Tells the manager currently selected server
    /// </summary>
    /// <param name="server">The selected server</param>
    void SetCurrent(IServerItem server, bool connect);

    ServerSortMode SortMode { get; }

    /// <summary>
    /// SortModeTemp can be set by the view, while SortMode has only a getter here.
    /// </summary>
    ServerSortMode SortModeTemp { get; set; }

    string SortModeAsString { get; }

    bool CanSort { get; }

    /// <summary>
    ///     Get if the streaming list is not empty
    /// </summary>
    bool StreamingIsNotEmpty { get; }

    /// <summary>
    /// The three tag properties are untyped objects, one per list mode.
    /// </summary>
    object TagModeAll { get; }

    object TagModeStreaming { get; }

    object TagModeFavorites { get; }

    bool ShowEmptyFavorites { get; }

    bool ShowEmptySearchResult { get; }

    bool OpenEditCustom { get; }

    /// <summary>
    /// ServersFilter has a setter, so the view can write search text into it.
    /// </summary>
    string ServersFilter { get; set; }

    INavigationViewModel NavigationVM { get; }
}
