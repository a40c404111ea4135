/*
 * View model for a dialog that picks an entry server and an exit server for a multihop route. The
 * constructor builds the entry and exit lists from the tracker's enabled, non-upgrade networks,
 * with each network wrapped in a NetworkItemViewModel. Setting either end makes the Add command
 * check again whether it can run. Add packs both ids into one key, appends it to the caller's list
 * and closes the dialog. The two filter properties show or hide items in place through IsVisible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App.Commands;
using App.Navigation.Context;
using App.Network.Info;
using App.NetworkList;
using ByteConversion;
using DialogWindows;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using Multihop;
using NetworkInfoExtensions;

namespace MultihopSelection
{
    internal class MultihopDialogViewModel : DialogWindowBase, ILocationSelector
    {
        private readonly Brush _titleBackground;
        private readonly Brush _titleForeground;
        private readonly Brush _closeButtonColor;
        private int? _lastSelectedId;

        public MultihopDialogViewModel(IClientServices context, IList<int> selectedIds) : base(context)
        {
            _titleBackground = new SolidColorBrush(Color.FromArgb(255, 248, 251, 252));
            _titleForeground = new SolidColorBrush(Colors.Black);
            _closeButtonColor = new SolidColorBrush(Color.FromArgb(255, 192, 192, 192));

            CommandAdd = new RelayCommand(obj =>
            {
                // The pair becomes one int through ByteConverter.CombineToInt32, with the entry id
                // first. That int is the key kept in selectedIds.
                int id = ByteConverter.CombineToInt32(EntryServer.Id, ExitServer.Id);

                // A pair already in the list is not added again, and the last selected id keeps
                // its previous value, but the dialog still closes.
                if (!selectedIds.Contains(id))
                {
                    selectedIds.Add(id);
                    SetLastSelectedId(id);
                }

                CommandClose.Execute(obj);
            },
            () =>
            {
                // Add runs only when both ends are chosen and they are different servers.
                return EntryServer != null && ExitServer != null && EntryServer.Id != ExitServer.Id;
            });

            foreach (var info in FlattenExtensions.Flatten(context.GetNetworkTracker().GetNetworks()).Where(p => !p.IsUpgrade && p.IsEnabled))
            {
                var server = new NetworkItemViewModel(info);
                // A network is left out of a list only when it is disabled for that role, so most
                // networks appear in both lists.
                if (!info.IsEntryDisabled)
                    ((List<INetworkInfo>)LocationsIn).Add(server);

                if (!info.IsExitDisabled)
                    ((List<INetworkInfo>)LocationsOut).Add(server);
            }

            // The entry starts on the first location, or null if the list is empty. The exit stays
            // unset, so Add stays disabled until the user picks one.
            EntryServer = LocationsIn.FirstOrDefault();
            ExitServer = null;
        }

        public IEnumerable<INetworkInfo> LocationsIn { get; } = new List<INetworkInfo>();
        public IEnumerable<INetworkInfo> LocationsOut { get; } = new List<INetworkInfo>();

        public override string Title
        {
            get => ResourceNames.NewMultihopVpn_Title.ToString();
        }

        public override Brush TitleBackground
        {
            get { return _titleBackground; }
        }

        public override Brush TitleForeground
        {
            get { return _titleForeground; }
        }

        public override Brush CloseButtonColor
        {
            get { return _closeButtonColor; }
        }

        public override SizeToContent? SizeToContent => System.Windows.SizeToContent.WidthAndHeight;

        public int? GetLastSelectedId()
        {
            return _lastSelectedId;
        }

        private void SetLastSelectedId(int? value)
        {
            _lastSelectedId = value;
        }

        private INetworkInfo _entryServer;
        private INetworkInfo _exitServer;
        private string _locationsInFilter;
        private string _locationsOutFilter;

        /// <summary>Choosing a server asks Add to check again whether both ends are set.</summary>
        public INetworkInfo EntryServer
        {
            get => _entryServer;
            set { _entryServer = value; ((RelayCommand)CommandAdd)?.InvalidateOnDispatcher(); }
        }

        public INetworkInfo ExitServer
        {
            get => _exitServer;
            set { _exitServer = value; ((RelayCommand)CommandAdd)?.InvalidateOnDispatcher(); }
        }

        /// <summary>Typing in a filter shows only the matching locations of that list.</summary>
        public string LocationsInFilter
        {
            get => _locationsInFilter;
            set { _locationsInFilter = value; SetLocationsFilter(LocationsIn, value); }
        }

        public string LocationsOutFilter
        {
            get => _locationsOutFilter;
            set { _locationsOutFilter = value; SetLocationsFilter(LocationsOut, value); }
        }

        private void SetLocationsFilter(IEnumerable<INetworkInfo> networks, string text)
        {
            // A null or empty filter makes every item visible again.
            if (string.IsNullOrEmpty(text))
            {
                foreach (var v in networks)
                {
                    v.IsVisible = true;
                }
                return;
            }

            // The raw text also goes to the host resolver, and its result is only checked for
            // country codes further down.
            var matchingCodes = Context.GetHostResolver().ResolveHostAddresses(text);
            // Holds the ids of items already shown. An item whose ParentId is in this set is shown
            // as well, so a child follows its parent only if the parent comes earlier in the list.
            var already = new HashSet<int>();

            foreach (var item in networks)
            {
                var n = ((NetworkItemViewModel)item).NetworkInfo;
                // Matches are case-insensitive substrings of the name, any alias, the country name
                // or the country code. A null country part compares as false.
                var vis = already.Contains(n.ParentId) || n.DisplayName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || n.Aliases.Any(c => c.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (n.Location.CountryName?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (n.Location.CountryCode?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

                // The resolver's codes are used only when the text matched nothing and the item
                // has a country code.
                if (!vis && n.Location.CountryCode != null)
                    vis = matchingCodes.Contains(n.Location.CountryCode);

                // Recording the visible item's own id lets its later children pass, for example a
                // parent matching "de" also shows its children.
                if (vis)
                    already.Add(item.Id);

                item.IsVisible = vis;
            }
        }

        public ICommand CommandAdd { get; }
    }
}
