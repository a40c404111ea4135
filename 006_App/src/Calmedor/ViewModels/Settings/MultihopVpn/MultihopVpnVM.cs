/*
 * Shows the saved multi-hop routes of a settings copy as a bindable list and lets the page add,
 * remove and give feedback on them. Each route is stored as one int key that packs an entry and an
 * exit network id. The constructor takes one flattened snapshot of the tracked networks and turns
 * each key into a RouteLink only when both ids resolve against it. The three commands run in a
 * nested scope object that holds the services, the settings and this view model, so the command
 * bodies reach the list and the selection through Owner. Changes to the list or the selection
 * re-query the remove command on the dispatcher so its enabled state follows them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using App.Branding;
using App.Commands;
using App.Common;
using App.Connections;
using App.Localization.Components;
using App.Multihop;
using App.NetworkList;
using App.Navigation.Context;
using App.Routing;
using ByteConversion;
using Calmedor.Core.Backend.Api;
using MultihopSelection;
using App.Components.Host;

namespace Calmedor.ViewModels.Settings.MultihopVpn
{
    internal class MultihopVpnVM : LocalizedComponent, IMultihopVM, IAddRemoveCommands
    {
        /// <summary>
        /// Backing field for SelectedConnection, held as object and cast on read.
        /// </summary>
        private object _changedEvent;

        /// <summary>
        /// Snapshot taken once at construction; keys added later resolve only against this list.
        /// </summary>
        private readonly IReadOnlyList<NetworkInfo> _networkList;
        private readonly ObservableCollection<IConnectionEntry> _connections;

        private readonly ICommand _commandFeedback;
        private readonly ICommand _commandAdd;
        private readonly ICommand _commandRemove;

        /// <summary>
        /// Lists the saved routes of the settings copy whose servers are in the current list; add
        /// opens the route picker, remove drops the selected route from both settings copies, and
        /// feedback runs the action the page passes (its Support tab).
        /// </summary>
        public MultihopVpnVM(IClientServices services, AppSettings settings, Action feedback) : base(services)
        {
            // The scope carries everything the command bodies need, so they can be passed to
            // RelayCommand as plain methods.
            var scope = new CommandScope { FeedbackAction = feedback, Services = services, Settings = settings, Owner = this };
            _commandFeedback = new RelayCommand(scope.ExecuteFeedback);
            _commandAdd = new RelayCommand(scope.ExecuteAdd);
            _commandRemove = new RelayCommand(scope.ExecuteRemove, scope.CanRemove);
            _networkList = NetworkInfoExtensions.FlattenExtensions.Flatten(services.GetNetworkTracker().GetNetworks()).ToList();
            // Keys whose servers are not in the snapshot convert to null and are dropped here, so
            // the settings can hold more routes than the list shows.
            _connections = new ObservableCollection<IConnectionEntry>(settings.Multihops.Select(ConvertToMvcConnection).Where(c => c != null));
        }

        /// <summary>
        /// Checks if there are any multi-hop connections in the list.
        /// </summary>
        public bool IsEmptyList => Connections.Count == 0;

        /// <summary>
        /// Gets all connections.
        /// </summary>
        public ObservableCollection<IConnectionEntry> Connections => _connections;

        /// <summary>
        /// Gets the selected connection.
        /// </summary>
        public IConnectionEntry SelectedConnection
        {
            get => (IConnectionEntry)_changedEvent;
            set
            {
                // Remove is offered only with a route selected.
                if (SetProperty(ref _changedEvent, value))
                    ((RelayCommand)CommandRemove).InvalidateOnDispatcher();
            }
        }

        /// <summary>
        /// Command to create a feedback.
        /// </summary>
        public ICommand CommandFeedback => _commandFeedback;

        /// <summary>
        /// Command to add a new connection.
        /// </summary>
        public ICommand CommandAdd => _commandAdd;

        /// <summary>
        /// Command to remove a connection.
        /// </summary>
        public ICommand CommandRemove => _commandRemove;

        /// <summary>
        /// Splits the packed key into its entry and exit ids and looks each one up by Id in the
        /// snapshot. For example, with networks 3 and 7 listed, a key that splits to (3, 9) finds
        /// no exit and yields null.
        /// </summary>
        private IConnectionEntry ConvertToMvcConnection(int key)
        {
            short entryId;
            short exitId;
            ByteConverter.SplitToInt16s(key, out entryId, out exitId);

            var index = _networkList.FirstOrDefault(ni => ni.Id == entryId);
            var exit = _networkList.FirstOrDefault(ni => ni.Id == exitId);

            if (index == null || exit == null)
            {
                return null;
            }

            return new RouteLink(new NetworkItemViewModel(index), new NetworkItemViewModel(exit));
        }

        private sealed class CommandScope
        {
            public Action FeedbackAction;
            public IClientServices Services;
            public AppSettings Settings;
            public MultihopVpnVM Owner;

            internal void ExecuteFeedback(object parameter)
            {
                FeedbackAction?.Invoke();
            }

            internal void ExecuteAdd(object parameter)
            {
                // Set inside the factory below so the dialog can be read after
                // ShowHostWindowDialog returns.
                MultihopDialogViewModel dialog = null;

                Services.GetWindowDialogs().ShowHostWindowDialog(() =>
                {
                    var created = new MultihopDialogViewModel(Services, Settings.Multihops);
                    created.SetContentFactory(() => new ComponentHostControl());
                    dialog = created;
                    return created;
                }, ResourceLoader.StringResources.GetString(29332));

                // Nothing is added when no dialog was created or no route was picked.
                if (dialog?.GetLastSelectedId().HasValue != true)
                {
                    return;
                }

                Owner.Connections.Add(Owner.ConvertToMvcConnection(dialog.GetLastSelectedId().Value));
                // Raises a change under a property name loaded from string resources, then
                // re-queries remove because the list may have just stopped being empty.
                Owner.RaisePropertyChanged(ResourceLoader.StringResources.GetString(29366));
                ((RelayCommand)Owner.CommandRemove).InvalidateOnDispatcher();
            }

            internal void ExecuteRemove(object parameter)
            {
                var selected = Owner.SelectedConnection;
                if (selected == null)
                {
                    return;
                }

                // Rebuilds the packed key from the selected route's ids, the reverse of the split
                // in ConvertToMvcConnection.
                int key = ByteConverter.CombineToInt32(selected.Entry.Id, selected.Exit.Id);
                Settings.Multihops.Remove(key);
                // The key is removed from both the passed settings copy and the service's
                // settings, so the removal shows in each.
                Services.AppSettings.Settings.Multihops.Remove(key);

                // Matches the list entry by Id against the same key; when none matches, the
                // settings removal still stands but the list and its notifications stay unchanged.
                var connection = Owner.Connections.FirstOrDefault(c => c.Id == key);
                if (connection == null)
                {
                    return;
                }

                Owner.Connections.Remove(connection);
                Owner.RaisePropertyChanged(ResourceLoader.StringResources.GetString(29366));
                ((RelayCommand)Owner.CommandRemove).InvalidateOnDispatcher();
            }

            /// <summary>
            /// Remove is enabled only when the list is non-empty and a route is selected; both
            /// checks read through Owner.
            /// </summary>
            internal bool CanRemove()
            {
                if (Owner.IsEmptyList)
                {
                    return false;
                }

                return Owner.SelectedConnection != null;
            }
        }
    }
}
