/*
 * Keeps the list of selectable networks and the current selection, rebuilding both whenever
 * account data or settings change. A connection-info snapshot from the account loader triggers a
 * full rebuild from its server and relay lists. A settings change reuses the current list without
 * its multihop entries. Each rebuild adds the automatic and custom-server entries and the multihop
 * routes, marks favorites, then picks a selection. It publishes the selection through Current and
 * the list through SetNetworks, and each raises its change event to handlers registered through
 * the lock-free add and remove methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Navigation.Context;
using App.Servers;
using ByteConversion;
using Core.Services;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using Networks;
using ResourceLoader;
using Calmedor.GUI.Core;
using Startup5;

namespace App.Servers
{
    internal class ServerListViewModel : LoggedServiceBase, INetworkTracker
    {
        /// <summary>
        /// Stored as object and cast in Current, so the setter's equality test compares references.
        /// </summary>
        private object currentNetwork;

        /// <summary>
        /// Starts as an empty array so GetNetworks and FindNetwork never see null before the first
        /// snapshot arrives.
        /// </summary>
        private IReadOnlyCollection<NetworkInfo> networks;

        private EventHandler<NetworkInfo> currentNetworkChanged;

        private EventHandler networksChanged;

        /// <summary>
        /// Supplies the display name of the automatic entry each time the list is rebuilt, so the
        /// name is read fresh on every refresh.
        /// </summary>
        private readonly Func<string> networkNameProvider;

        public void AddCurrentNetworkChanged(EventHandler<NetworkInfo> handler)
        {
            // Lock-free subscribe: if another thread swapped the field between the read and
            // CompareExchange, the returned value differs from original and the loop retries with
            // it, so no concurrent subscription is lost.
            EventHandler<NetworkInfo> existing = currentNetworkChanged;
            EventHandler<NetworkInfo> original;
            do
            {
                original = existing;
                EventHandler<NetworkInfo> combined = (EventHandler<NetworkInfo>)Delegate.Combine(original, handler);
                existing = Interlocked.CompareExchange(ref currentNetworkChanged, combined, original);
            }
            while ((object)existing != original);
        }

        /// <summary>
        /// Same compare-and-swap retry as the add method, using Delegate.Remove.
        /// </summary>
        public void RemoveCurrentNetworkChanged(EventHandler<NetworkInfo> handler)
        {
            EventHandler<NetworkInfo> existing = currentNetworkChanged;
            EventHandler<NetworkInfo> original;
            do
            {
                original = existing;
                EventHandler<NetworkInfo> remaining = (EventHandler<NetworkInfo>)Delegate.Remove(original, handler);
                existing = Interlocked.CompareExchange(ref currentNetworkChanged, remaining, original);
            }
            while ((object)existing != original);
        }

        /// <summary>
        /// Same retry pattern as the current-network subscription, applied to the list-changed
        /// event.
        /// </summary>
        public void AddNetworksChanged(EventHandler handler)
        {
            EventHandler existing = networksChanged;
            EventHandler original;
            do
            {
                original = existing;
                EventHandler combined = (EventHandler)Delegate.Combine(original, handler);
                existing = Interlocked.CompareExchange(ref networksChanged, combined, original);
            }
            while ((object)existing != original);
        }

        public void RemoveNetworksChanged(EventHandler handler)
        {
            EventHandler existing = networksChanged;
            EventHandler original;
            do
            {
                original = existing;
                EventHandler remaining = (EventHandler)Delegate.Remove(original, handler);
                existing = Interlocked.CompareExchange(ref networksChanged, remaining, original);
            }
            while ((object)existing != original);
        }

        public ServerListViewModel(IClientServices services, Func<string> networkNameProvider) : base(services, null)
        {
            StringResources.Initialize();
            Bootstrap2.Run2();
            networks = new NetworkInfo[0];
            this.networkNameProvider = networkNameProvider ?? throw new ArgumentNullException(StringResources.GetString(15958));
            // Both subscriptions lead to RefreshNetworks: loaded account data rebuilds from the
            // snapshot, and a settings change rebuilds from the current list.
            services.AccountDataLoader.ConnectionInfoChanged += OnAccountDataLoaded;
            services.AppSettings.Settings.AddSettingsChanged(OnSettingsChanged);
        }

        /// <summary>
        /// When fromCache is true, snapshot is never read, which is why the settings handler can
        /// pass null.
        /// </summary>
        private void RefreshNetworks(ServerSnapshot snapshot, bool fromCache = false)
        {
            List<NetworkInfo> list = null;
            if (!fromCache)
            {
                if (snapshot.GetServers() != null)
                {
                    list = new List<NetworkInfo>();
                    List<NetworkInfo> servers = snapshot.GetServers();
                    // The automatic entry (Id -1) is offered only when more than one selectable
                    // server exists; with three servers of which one is an upgrade, two remain and
                    // the entry is added.
                    if (servers.Count(n => !n.IsUpgrade) > 1)
                    {
                        NetworkInfo automatic = new NetworkInfo() { Id = -1 };
                        automatic.DisplayName = GetNetworkNameProvider().Invoke();
                        automatic.Tags.Add(StringResources.GetString(16004));
                        list.Add(automatic);
                    }

                    // The custom server entry (Id -2) is created once and stored in settings, so
                    // later refreshes reuse and re-tag the same object.
                    NetworkInfo customServer = GetAppContext().AppSettings.Settings.CustomServer;
                    if (customServer == null)
                    {
                        Calmedor.Configuration.Settings settings = GetAppContext().AppSettings.Settings;
                        NetworkInfo created = new NetworkInfo();
                        created.Id = -2;
                        customServer = created;
                        settings.CustomServer = created;
                    }

                    // Tags are cleared first because the same object is re-tagged on every
                    // refresh.
                    customServer.Tags.Clear();
                    if (!((ServerDetails)snapshot.GetLocation()).HasPrimaryFlag)
                    {
                        customServer.Tags.Add(StringResources.GetString(16016));
                    }

                    customServer.DisplayName = ResourceNames.SettingsWindow_CustomServer.ToString();
                    customServer.Flag = StringResources.GetString(16034);
                    list.Add(customServer);
                    list.AddRange(servers);
                }

                if (snapshot.GetRelays() != null)
                {
                    // With relays but no server list in this snapshot, the relays are merged into
                    // the current list with its multihop entries removed, because those are
                    // rebuilt below.
                    if (list == null)
                    {
                        list = new List<NetworkInfo>(GetNetworks().Where(n => !n.IsMultihop));
                    }

                    bool added = false;
                    foreach (NetworkInfo relay in snapshot.GetRelays())
                    {
                        // A relay whose Id already exists contributes only its tags; only a new
                        // relay is appended.
                        NetworkInfo existing = FindNetwork(relay.Id, list);
                        if (existing == null)
                        {
                            added = true;
                            list.Add(relay);
                            continue;
                        }

                        foreach (string tag in relay.Tags)
                        {
                            existing.Tags.Add(tag);
                        }
                    }

                    // Sorting happens only when a relay was appended, and it reorders the whole
                    // list, including the automatic and custom entries.
                    if (added)
                    {
                        list = list.OrderBy(n => n.DisplayName).ToList();
                    }
                }
            }

            // Reached when fromCache is true or the snapshot had neither servers nor relays; the
            // stored list is reused without its multihop entries.
            if (list == null)
            {
                list = new List<NetworkInfo>(GetNetworks().Where(n => !n.IsMultihop));
            }

            // Each saved multihop packs an entry id and an exit id into one int; a pair is skipped
            // if either network is missing from the list.
            foreach (int pair in GetAppContext().AppSettings.Settings.Multihops)
            {
                short entryId;
                short exitId;
                ByteConverter.SplitToInt16s(pair, out entryId, out exitId);
                NetworkInfo entry = FindNetwork(entryId, list);
                if (entry == null)
                {
                    continue;
                }

                NetworkInfo exit = FindNetwork(exitId, list);
                if (exit == null)
                {
                    continue;
                }

                NetworkInfo multihop = new NetworkInfo();
                multihop.Entry = entry;
                multihop.Exit = exit;
                // A connect goes to the route's host name, its entry, and on to its exit.
                multihop.HostName = entry.HostName;
                multihop.Description = entry.Description;
                multihop.DisplayName = ResourceNames.NewMultihopVpn_Tab.ToString();
                // The route's Id is rebuilt from the same two ids, which lets favorites and the
                // saved selection match it.
                multihop.Id = ByteConverter.CombineToInt32(entryId, exitId);
                list.Add(multihop);
            }

            // Favorites are applied after the multihop entries exist, so routes get their flag
            // too.
            ApplyFavorites(list);
            NetworkInfo previous = Current;
            NetworkInfo selected = null;
            // The previous object is kept only if an item with its Id is still in the new list;
            // the old object stays selected, not the matching new one.
            if (previous != null)
            {
                selected = FindNetwork(previous.Id, list) != null ? previous : null;
            }

            if (selected == null)
            {
                Calmedor.Configuration.Settings settings = GetAppContext().AppSettings.Settings;
                // With RememberLocation on, the saved server id is tried first; a missing or
                // upgrade entry falls back to the first non-upgrade item, or null if there is
                // none.
                if (settings.RememberLocation)
                {
                    selected = FindNetwork(settings.SelectedServerId, list);
                    if (selected == null || selected.IsUpgrade)
                    {
                        selected = list.FirstOrDefault(n => !n.IsUpgrade);
                    }
                }
                else
                {
                    selected = list.FirstOrDefault(n => !n.IsUpgrade);
                }
            }

            // Selection is set before the list, so handlers of the current-network event still see
            // the previous list.
            Current = selected;
            SetNetworks(list);
        }

        /// <summary>
        /// Recurses into children so nested items get their favorite flag too; empty or null
        /// collections return at once.
        /// </summary>
        private void ApplyFavorites(ICollection<NetworkInfo> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            foreach (NetworkInfo item in items)
            {
                // Multihop items are looked up in their own favorites set, all other items in the
                // regular set.
                HashSet<int> favorites = item.IsMultihop ? GetAppContext().AppSettings.Settings.MultihopFavorites : GetAppContext().AppSettings.Settings.Favorites;
                item.IsFavorite = favorites.Contains(item.Id);
                if (item.HasChildren)
                {
                    ApplyFavorites(item.Children);
                }
            }
        }

        public bool ContainsNetwork(NetworkInfo network)
        {
            return FindNetwork(network.Id, GetNetworks()) != null;
        }

        /// <summary>
        /// Depth-first search in list order: a parent is checked before its children, and the first
        /// item with a matching Id wins.
        /// </summary>
        private static NetworkInfo FindNetwork(int id, IReadOnlyCollection<NetworkInfo> items)
        {
            if (items == null || items.Count == 0)
            {
                return null;
            }

            foreach (NetworkInfo item in items)
            {
                if (item.Id == id)
                {
                    return item;
                }

                if (item.HasChildren)
                {
                    NetworkInfo child = FindNetwork(id, item.Children);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }

            return null;
        }

        public Func<string> GetNetworkNameProvider()
        {
            return networkNameProvider;
        }

        public NetworkInfo Current
        {
            get
            {
                return (NetworkInfo)currentNetwork;
            }

            set
            {
                // Assigning the same object again raises no event.
                if (value == currentNetwork)
                {
                    return;
                }

                currentNetwork = value;
                currentNetworkChanged?.Invoke(this, value);
            }
        }

        public IReadOnlyCollection<NetworkInfo> GetNetworks()
        {
            return networks;
        }

        private void SetNetworks(IReadOnlyCollection<NetworkInfo> value)
        {
            // Static Equals compares references for a list, so each rebuilt list counts as new and
            // the event fires on every refresh.
            if (Equals(value, networks))
            {
                return;
            }

            networks = value;
            networksChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnAccountDataLoaded(object sender, ServerSnapshot snapshot)
        {
            RefreshNetworks(snapshot, false);
        }

        /// <summary>
        /// Only the fact of the change is used; the settings argument is ignored and the list is
        /// rebuilt from the current networks.
        /// </summary>
        private void OnSettingsChanged(object sender, App.Branding.AppSettings settings)
        {
            RefreshNetworks(null, true);
        }
    }
}
