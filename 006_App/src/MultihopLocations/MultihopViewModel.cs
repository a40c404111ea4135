/*
 * Runs the locations list in multihop mode and decides what opening, favoriting or removing an
 * entry does. Opening checks the entry in order: a Uri item opens in a browser, a network node
 * goes to the upgrade action or a quick-connect dialog, and a multihop item opens a dialog that
 * can delete it. Favoriting flips the item's flag, inserts it into or removes it from the matching
 * cached favorites list, persists the change and raises Bookmarks. Removing a multihop updates
 * settings first, then the cached lists.
 */
using Calmedor;
using Calmedor.ViewModels.Locations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using App.Geo;
using App.Pricing;
using App.Servers.Items;
using App.Servers;
using App.Shell;
using Connection.Views;
using ListExtensions;
using Loading.Views;
using MultihopDialogs;
using MultihopItems;
using NetworkTree;
using ServerSelection;
using Routes;
using Calmedor.GUI.Core;

namespace MultihopLocations
{
    internal class MultihopViewModel : LocationsViewModelBase, IServerListVM
    {
        #region Commands

        /// <summary>
        /// Bound by the view to switch this page into multihop mode through the base class's
        /// SetMode.
        /// </summary>
        private readonly ICommand _commandChangeModeToMultihop;

        public ICommand CommandChangeModeToMultihop => _commandChangeModeToMultihop;

        public MultihopViewModel(INavigationService navigation, Mode mode) : base(navigation, mode)
        {
            _commandChangeModeToMultihop = new App.Commands.RelayCommand(ChangeModeToMultihop);
            // Captures the current culture once, so later culture changes do not reorder multihop
            // favorites.
            favoriteComparer = new NetworkNameComparer(CultureInfo.CurrentCulture);
        }

        private void ChangeModeToMultihop(object o)
        {
            SetMode(Mode.Multihop);
        }

        protected override void OnCommandOpenCurrent()
        {
            // Opened to edit the custom address (Mode.EditCustom), the page opens the custom entry.
            var entry = Current ?? (OpenEditCustom ? Servers.OfType<NetworkNode>().FirstOrDefault(n => n.IsCustomNetworkInfo) : null);
            // Neither a selection nor a custom entry in edit mode means there is nothing to open.
            if (entry == null)
                return;
            // The Uri check comes first, so a node whose Item is a Uri opens in the browser rather
            // than a dialog.
            var uri = entry.Item as Uri;
            if (uri != null)
            {
                SafeUrlOpener.OpenUrl(uri);
                return;
            }
            var networkNode = entry as NetworkNode;
            if (networkNode != null)
            {
                // Upgrade placeholders lead to the pricing page instead of a connection dialog.
                if (networkNode.NetworkInfo.IsUpgrade)
                {
                    OnCommandUpgradeAccount(networkNode);
                }
                else
                {
                    Context.GetWindowDialogs().ShowHostWindowDialog(() =>
                    {
                        var dialog = new QuickConnectViewModel(networkNode, this);
                        dialog.SetContentFactory(() => new ServerConnectView());
                        return dialog;
                    }, Resources.Strings.LOCATIONS_UPGRADE_HEADER);
                }
                return;
            }
            var multihop = entry as MultihopListItem;
            if (multihop == null)
            {
                return;
            }
            Context.GetWindowDialogs().ShowHostWindowDialog(() =>
            {
                // The remove callback lets the dialog delete this multihop, which updates settings
                // and both cached lists.
                var dialog = new MultihopDialogViewModel(multihop, this, () => RemoveMultihop(multihop));
                dialog.SetContentFactory(() => new LoadingView());
                return dialog;
            }, Resources.Strings.MAIN_BUTTONCONTEXT_BOOKMARKS_HEADER);
        }

        private void RemoveMultihop(MultihopListItem multihop)
        {
            // Drops the id from both the route and favorites settings before one Save, so the
            // stored settings never keep a favorite for a deleted route.
            Context.AppSettings.Settings.Multihops.Remove(multihop.Id);
            Context.AppSettings.Settings.MultihopFavorites.Remove(multihop.Id);
            Context.AppSettings.Save();
            Context.AppSettings.Settings.Apply();

            var route = cachedLocationLists.GetMultihopLocations().OfType<IServerLocation>().FirstOrDefault(x => x.Id == multihop.Id);
            if (route != null)
                cachedLocationLists.GetMultihopLocations().Remove(route);

            var favorite = cachedLocationLists.GetFavoriteMultihops().FirstOrDefault(x => x.Id == multihop.Id);
            // A refresh is skipped only when the multihop was a favorite and its removal
            // succeeded; a non-favorite, or a failed removal, triggers RefreshServers.
            var needsRefresh = true;
            if (favorite != null)
                needsRefresh = !cachedLocationLists.GetFavoriteMultihops().Remove(favorite);
            if (needsRefresh)
                RefreshServers();
        }

        protected override void OnCommandChangeFavorite(object e)
        {
            var entry = e as NetworkNode;
            IComparer<NetworkNode> cmp = null;
            if (entry != null)
            {
                entry.IsFavorite = !entry.IsFavorite;
                if (entry.IsFavorite)
                {
                    // Picks the comparer that matches the current sort, so the new favorite lands
                    // where that order places it: ByCountryName uses names, and every other mode
                    // uses ping.
                    switch (SortMode)
                    {
                        case App.Servers.Sorting.SortMode.ByCountryName:
                            cmp = nameComparer;
                            break;
                        default:
                            cmp = pingComparer;
                            break;
                    }
                    SortedListExtensions.InsertSorted<NetworkNode>(cachedLocationLists.GetFavoriteNodes(), entry, cmp);
                }
                else
                {
                    // First throws if the node is missing from the cached favorites, so an
                    // unfavorited node must already be in that list.
                    var favorite = cachedLocationLists.GetFavoriteNodes().First(x => x.NetworkInfo.Id == entry.NetworkInfo.Id);
                    cachedLocationLists.GetFavoriteNodes().Remove(favorite);
                }
                SaveFavoriteState(entry);
            }
            else
            {
                var multihop = e as MultihopListItem;
                if (multihop != null)
                {
                    multihop.IsFavorite = !multihop.IsFavorite;
                    if (multihop.IsFavorite)
                    {
                        SortedListExtensions.InsertSorted<IServerLocation>(cachedLocationLists.GetFavoriteMultihops(), multihop, favoriteComparer);
                    }
                    else
                    {
                        var favorite = cachedLocationLists.GetFavoriteMultihops().First(x => x.Id == multihop.Id);
                        cachedLocationLists.GetFavoriteMultihops().Remove(favorite);
                    }
                    // Multihop favorites are stored by id in settings, while network nodes go
                    // through SaveFavoriteState.
                    Context.AppSettings.Settings.SetFavorite(multihop.Id, multihop.IsFavorite);
                    Context.AppSettings.Save();
                }
            }

            // Raised on every call, even when the argument is neither a node nor a multihop.
            RaisePropertyChanged("Bookmarks");
        }

        /// <summary>
        /// Ignores the node and hands off to the pricing pages' tertiary action.
        /// </summary>
        protected override void OnCommandUpgradeAccount(NetworkNode nw)
        {
            ((IViewActions)((INavigationService)BaseWindowVM).PricingPages).OnTertiaryAction();
        }

        #endregion

        /// <summary>
        /// Orders multihop favorites by display name. A null sorts before any item, and two nulls
        /// compare equal.
        /// </summary>
        private class NetworkNameComparer : IComparer<IServerLocation>
        {
            private readonly CultureInfo _culture;

            public NetworkNameComparer(CultureInfo culture)
            {
                _culture = culture;
            }

            public int Compare(IServerLocation x, IServerLocation y)
            {
                if (x == null && y == null)
                    return 0;
                if (x == null)
                    return -1;
                if (y == null)
                    return 1;
                // StringSort places symbols such as hyphens and apostrophes before letters and
                // digits, so "A-Hop" sorts ahead of "AHop".
                return string.Compare(x.Entry.NetworkInfoDisplayName, y.Entry.NetworkInfoDisplayName, _culture, CompareOptions.StringSort);
            }
        }
    }
}
