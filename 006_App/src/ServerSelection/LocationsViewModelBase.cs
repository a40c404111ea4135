/*
 * Builds the server-location list that a WPF view binds to, grouping networks into tabs (all,
 * streaming, favorites, multihop) with sorting, a text filter and expand/collapse of child
 * locations. On first read, Servers walks the network tracker's tree once through InitData into a
 * cached LocationLists. It re-sorts that cache only when SortMode has changed, then builds a fresh
 * flat collection for the active mode and sets IsVisible, IsDefault and related flags on each
 * item. Commands, mode and filter changes and sort changes all end in RefreshServers, which drops
 * the built collection so the next read of Servers rebuilds it. The selected network and favorite
 * flags are persisted through Context.AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Defaults;
using App.Navigation;
using App.Servers;
using App.Servers.Items;
using App.Servers.Sorting;
using AppConfiguration;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using Calmedor.ViewModels.Locations;
using Routes;
using MultihopItems;
using NetworkTree;
using ResourceLoader;
using ShellMenuItems;
using SimpleMenuItems;
using Navigation.Base;

namespace ServerSelection {
	internal abstract class LocationsViewModelBase : BackCommandViewModel {
		/// <summary>
		/// Orders by DisplayName under a fixed culture once the base rules have not decided;
		/// StringSort makes hyphens and apostrophes sort as symbols ahead of letters and digits
		/// instead of being mostly ignored.
		/// </summary>
		private class NameComparer : LocationComparerBase {
			private readonly CultureInfo culture;

			public NameComparer( CultureInfo cultureInfo ) {
				this.culture = cultureInfo;
			}

			protected override int CompareInternal( NetworkNode e, NetworkNode i ) {
				return string.Compare( e.NetworkInfo.DisplayName, i.NetworkInfo.DisplayName, this.culture, CompareOptions.StringSort );
			}
		}

		private class PingComparer : LocationComparerBase {
			/// <summary>
			/// Lower ping first and nodes with no ping value last; two missing pings compare equal
			/// through the first check.
			/// </summary>
			protected override int CompareInternal( NetworkNode e, NetworkNode i ) {
				if ( e.Ping == i.Ping )
					return 0;

				if ( !e.Ping.HasValue )
					return 1;

				if ( !i.Ping.HasValue )
					return -1;

				if ( e.Ping > i.Ping )
					return 1;

				return -1;
			}
		}

		/// <summary>
		/// Mutable holder for every list Servers draws from; root and counterpart lists are fixed
		/// instances, while the others are replaced wholesale when they are re-sorted, so callers
		/// must re-fetch them through the getters after a sort.
		/// </summary>
		protected class LocationLists {
			private IList<INamedItem> locations;
			private readonly IList<NetworkNode> rootNodes;
			private readonly IList<NetworkNode> counterpartNodes;
			private IList<NetworkNode> recommendedNodes;
			private IList<INamedItem> streamingLocations;
			private ObservableCollection<NetworkNode> favoriteNodes;
			private IList<INamedItem> multihopLocations;
			private ObservableCollection<IServerLocation> favoriteMultihops;

			/// <summary>
			/// Every list starts empty instead of null, so the count checks in Servers and
			/// ShowEmptyFavorites can run on a fresh instance; only recommendedNodes stays null
			/// until the first sort pass sets it.
			/// </summary>
			public LocationLists() {
				SetLocations( new List<INamedItem>() );
				rootNodes = new List<NetworkNode>();
				counterpartNodes = new List<NetworkNode>();
				SetStreamingLocations( new List<INamedItem>() );
				SetFavoriteNodes( new ObservableCollection<NetworkNode>() );
				SetFavoriteMultihops( new ObservableCollection<IServerLocation>() );
				SetMultihopLocations( new ObservableCollection<INamedItem>() );
			}

			public IList<INamedItem> GetLocations() {
				return locations;
			}

			public void SetLocations( IList<INamedItem> value ) {
				locations = value;
			}

			public IList<NetworkNode> GetRootNodes() {
				return rootNodes;
			}

			public IList<NetworkNode> GetCounterpartNodes() {
				return counterpartNodes;
			}

			public IList<NetworkNode> GetRecommendedNodes() {
				return recommendedNodes;
			}

			public void SetRecommendedNodes( IList<NetworkNode> value ) {
				recommendedNodes = value;
			}

			public IList<INamedItem> GetStreamingLocations() {
				return streamingLocations;
			}

			public void SetStreamingLocations( IList<INamedItem> value ) {
				streamingLocations = value;
			}

			public ObservableCollection<NetworkNode> GetFavoriteNodes() {
				return favoriteNodes;
			}

			public void SetFavoriteNodes( ObservableCollection<NetworkNode> value ) {
				favoriteNodes = value;
			}

			public IList<INamedItem> GetMultihopLocations() {
				return multihopLocations;
			}

			public void SetMultihopLocations( IList<INamedItem> value ) {
				multihopLocations = value;
			}

			public ObservableCollection<IServerLocation> GetFavoriteMultihops() {
				return favoriteMultihops;
			}

			public void SetFavoriteMultihops( ObservableCollection<IServerLocation> value ) {
				favoriteMultihops = value;
			}
		}

		protected abstract void OnCommandOpenCurrent();

		private readonly INavigationCommands navigationVM;

		public INavigationCommands NavigationVM {
			get { return navigationVM; } 
		}

		public ICommand CommandChangeDefaultServer { get; private set; }
		public ICommand CommandUpgradeAccount { get; private set; }
		public ICommand CommandChangeModeToAll { get; private set; }
		public ICommand CommandChangeModeToStreaming { get; private set; }
		public ICommand CommandChangeModeToFavorites { get; private set; }
		public ICommand CommandChangeFavorite { get; private set; }
		public ICommand CommandShowHideChildren { get; private set; }
		public ICommand CommandApplySorting { get; private set; }
		public ICommand CommandOpenCurrent { get; private set; }

		private readonly bool openEditCustom;

		/// <summary>
		/// Opens in the given mode (EditCustom opens All with the custom entry's editor); the
		/// Multihop tab shows only when the account can use multihop.
		/// </summary>
		protected LocationsViewModelBase( App.Shell.INavigationService navigation, Mode mode ) : base( navigation ) {
			// The name comparer captures the culture current at construction; a later culture
			// change does not affect sorting.
			this.navigationVM = new Calmedor.ViewModels.NavigationVM( navigation );
			this.nameComparer = new NameComparer( CultureInfo.CurrentCulture );
			this.CommandChangeDefaultServer = new App.Commands.RelayCommand( OnCommandChangeDefaultServer );
			this.CommandUpgradeAccount = new App.Commands.RelayCommand( OnCommandUpgradeAccount );
			this.CommandChangeModeToAll = new App.Commands.RelayCommand( OnCommandChangeModeToAll );
			this.CommandChangeModeToStreaming = new App.Commands.RelayCommand( OnCommandChangeModeToStreaming );
			this.CommandChangeModeToFavorites = new App.Commands.RelayCommand( OnCommandChangeModeToFavorites );
			this.CommandChangeFavorite = new App.Commands.RelayCommand( OnCommandChangeFavorite );
			this.CommandShowHideChildren = new App.Commands.RelayCommand( OnCommandShowHideChildren );
			this.CommandApplySorting = new App.Commands.RelayCommand( OnCommandApplySorting );
			this.CommandOpenCurrent = new App.Commands.RelayCommand( OnCommandOpenCurrent );
			// EditCustom is not a real tab; it is remembered here and the view opens on All, as
			// the next assignments show.
			this.openEditCustom = mode == Mode.EditCustom;
			this.showMultihopTab = Context.AppSettings.Settings.ServerDetails.CanUseMultihop;
			this.mode = mode == Mode.EditCustom ? Mode.All : mode;
		}

		public bool OpenEditCustom {
			get { return openEditCustom; }
		}

		protected abstract void OnCommandChangeFavorite( object p0 );

		protected virtual void OnCommandUpgradeAccount( NetworkNode e ) {}

		/// <summary>
		/// Builds a node with no other setup; InitData uses it to build the tree, and the All view
		/// uses it to build detached favorite copies.
		/// </summary>
		private NetworkNode CreateCountryViewModel(NetworkInfo e, NetworkNode i) {
			return new NetworkNode( e, i );
		}

		/// <summary>
		/// Writes the node's current IsFavorite to settings under its network id and saves at once,
		/// so callers must set IsFavorite first.
		/// </summary>
		protected void SaveFavoriteState( NetworkNode e ) {
			var appSettings = Context.AppSettings;
			appSettings.Settings.SetFavorite( e.NetworkInfo.Id, e.IsFavorite );
			appSettings.Save();
		}

		NetworkInfo SelectedNetwork
		{
			get => Context.GetNetworkTracker().Current;
			// Changing the selection updates the tracker and persists both id and display name in
			// one save.
			set
			{
				Context.GetNetworkTracker().Current = value;
				var appSettings = Context.AppSettings;
				appSettings.Settings.SelectedServerId = value.Id;
				appSettings.Settings.SelectedServerDisplayName = value.DisplayName;
				appSettings.Save();
			}
		}

		string RequestLocationUrl
		{
			get => Context.AppSettings.Settings.ServerDetails.SurveyUrl;
		}

		/// <summary>
		/// Re-read from the tracker on each use; InitData only consumes it when the cache is empty.
		/// </summary>
		IReadOnlyCollection<NetworkInfo> Networks => Context.GetNetworkTracker().GetNetworks();

		/// <summary>
		/// Rebuilt lazily: the result is reused until RefreshServers clears currentServers, so
		/// every state change that affects the list must go through RefreshServers.
		/// </summary>
		public ObservableCollection<INamedItem> Servers {
			get {
				if ( this.currentServers != null ) return this.currentServers;

				// Reset on each rebuild and set again below if any node ends up visible, which
				// drives ShowEmptySearchResult.
				isSearchResult = false;

				LocationLists lists;
				if ( this.cachedLocationLists == null ) {
					lists = new LocationLists();

					var numValidServers = InitData( Networks, lists,
						null, null );
					// numValidServers counts every non-upgrade network across all levels, so
					// sorting is offered only when at least two exist.
					this.CanSort = numValidServers > 1;
					StreamingIsNotEmpty = lists.GetStreamingLocations().Count > 0;
					this.cachedLocationLists = lists;
				}
				else {
					lists = this.cachedLocationLists;
				}

				// lastSortMode starts null, so the first read always runs this block; afterwards
				// it runs only when SortMode differs from the mode last applied.
				if ( this.lastSortMode != SortMode ) {
					lists.SetStreamingLocations( new List<INamedItem>(
						SortCountryList( lists.GetStreamingLocations().OfType<NetworkNode>() ) ) );

					// The favorites collections are replaced by sorted copies, so the handler is
					// moved from the old collection to the new one; removing a handler that was
					// never attached is harmless.
					lists.GetFavoriteNodes().CollectionChanged -= this.OnServerItemChanged;
					lists.SetFavoriteNodes( new ObservableCollection<NetworkNode>( SortCountryList( lists.GetFavoriteNodes() ) ) );
					lists.GetFavoriteNodes().CollectionChanged += this.OnServerItemChanged;

					lists.GetFavoriteMultihops().CollectionChanged -= this.OnServerItemChanged;
					lists.SetFavoriteMultihops( new ObservableCollection<IServerLocation>( SortMultihopList( lists.GetFavoriteMultihops() ) ) );
					lists.GetFavoriteMultihops().CollectionChanged += this.OnServerItemChanged;

					lists.SetMultihopLocations( new List<INamedItem>(
						SortMultihopList( lists.GetMultihopLocations().OfType<IServerLocation>() ) ) );

					// The callback refers to addItem, so the variable is declared first and the
					// lambda reads it when it runs, after assignment.
					AddMultihopVpnMenuItem addItem = null;
					// Callback for a newly created multihop id: it finds the multihop network with
					// that id (First throws if none exists), appends its pair, re-sorts, and puts
					// the add entry back at the end before rebuilding.
					addItem = new AddMultihopVpnMenuItem( Context, mhId => {
						var network = Context.GetNetworkTracker().GetNetworks()
							.First( n => n.Id == mhId && n.IsMultihop );
						var item = new MultihopListItem( network, new NetworkNode( network.Entry, null ),
							new NetworkNode( network.Exit, null ) );
						lists.GetMultihopLocations().Add( item );
						lists.SetMultihopLocations( new List<INamedItem>(
							SortMultihopList( lists.GetMultihopLocations().OfType<IServerLocation>() ) ) );
						lists.GetMultihopLocations().Add( addItem );
						RefreshServers();
					} );
					lists.GetMultihopLocations().Add( addItem );

					// Sorting above keeps only NetworkNode entries, so the request-location menu
					// item is inserted at the top again on each sort pass, and only when a survey
					// URL is configured.
					if (!string.IsNullOrEmpty(RequestLocationUrl))
						lists.GetStreamingLocations().Insert(0,
							new NamedMenuItem(
								new Uri(RequestLocationUrl),
								string.Format(StringResources.GetString(12552),
								              ResourceNames.Servers_RequestLocation_Title,
								              ResourceNames.Servers_RequestLocation_Subtitle)));

					// Root nodes and their descendants become the flat All list, and the
					// recommended twins become the recommended section.
					var lsSorted = SortCountryList( lists.GetRootNodes() ).ToList();
					// InsertChildren expands children in place, producing a depth-first flat list
					// in which each parent is followed by its sorted children.
					InsertChildren( lsSorted );
					var rlSortedDefault = SortCountryList( lists.GetCounterpartNodes() ).ToList();
					InsertChildren( rlSortedDefault );
					lists.SetRecommendedNodes( rlSortedDefault );

					lists.SetLocations( lsSorted.Cast<INamedItem>().ToList() );

					this.lastSortMode = SortMode;
				}

				int totalItemCount;

				IReadOnlyList<INamedItem> elements;
				switch (GetMode())
				{
					// The All tab is one array of section header, favorites and multihops, header,
					// recommended, header, then all locations; each header exists only if its
					// section is non-empty.
					case Mode.All:

						// Example: 2 favorite nodes, 1 favorite multihop, 3 recommended and 10
						// locations give 10 + (1+2+1) + (1+3) + 1 = 19 slots.
						totalItemCount = lists.GetLocations().Count;
						if (lists.GetFavoriteNodes().Count > 0
							|| lists.GetFavoriteMultihops().Count > 0)
						{
							totalItemCount += 1 + lists.GetFavoriteNodes().Count + lists.GetFavoriteMultihops().Count;
						}

						if (lists.GetRecommendedNodes().Count > 0)
						{
							totalItemCount += 1 + lists.GetRecommendedNodes().Count;
						}

						if (lists.GetRecommendedNodes().Count > 0 ||
							lists.GetFavoriteNodes().Count > 0 ||
							lists.GetFavoriteMultihops().Count > 0)
						{
							// The "all countries" header is needed only when some section precedes
							// the full list.
							totalItemCount += 1;
						}

						INamedItem[] totalArray = new INamedItem[totalItemCount];
						int totalOffset = 0;

						if (lists.GetFavoriteNodes().Count > 0 ||
							lists.GetFavoriteMultihops().Count > 0)
						{
							totalArray[totalOffset] =
								new NamedMenuItem(
									ResourceNames.Servers_Favorites.ToString(),
									ResourceNames.Servers_Favorites.ToString().ToUpperInvariant());

							// Continuing the example: header at 0, favorite nodes at 1–2, multihop
							// at 3, then totalOffset ends at 4 for the recommended header.
							for (var b = 0; b < lists.GetFavoriteNodes().Count; b++)
							{
								// Favorites in All are fresh parentless copies marked active, so
								// they show even when streaming and are never treated as groups
								// below; tree nodes are left untouched.
								var favorite =
									CreateCountryViewModel(lists.GetFavoriteNodes()[b].NetworkInfo, null);

								favorite.SetIsActive(true);
								totalArray[totalOffset + b + 1] = favorite;
							}

							totalOffset += lists.GetFavoriteNodes().Count;

							for (var a = 0; a < lists.GetFavoriteMultihops().Count; a++)
							{
								// Multihop favorites are cloned rather than shared, for the same
								// reason.
								totalArray[totalOffset + a + 1] =
									lists.GetFavoriteMultihops()[a].Clone();
							}

							// The +1 accounts for the favorites header that sits before both
							// loops.
							totalOffset += lists.GetFavoriteMultihops().Count + 1;
						}

						if (lists.GetRecommendedNodes().Count > 0)
						{
							totalArray[totalOffset] =
								new NamedMenuItem(
									ResourceNames.Servers_Recommended.ToString(),
									ResourceNames.Servers_Recommended.ToString().ToUpperInvariant());

							for (var a = 0; a < lists.GetRecommendedNodes().Count; a++)
							{
								var m = lists.GetRecommendedNodes()[a];
								totalArray[totalOffset + a + 1] = m;
							}

							// In the example the recommended header lands at 4, items at 5–7, and
							// the offset moves to 8.
							totalOffset += lists.GetRecommendedNodes().Count + 1;
						}

						if (lists.GetRecommendedNodes().Count > 0 ||
							lists.GetFavoriteNodes().Count > 0 ||
							lists.GetFavoriteMultihops().Count > 0)
						{
							totalArray[totalOffset] =
								new NamedMenuItem(
									ResourceNames.Servers_AllCountries.ToString(),
									ResourceNames.Servers_AllCountries.ToString().ToUpperInvariant());

							totalOffset++;
						}

						// Here totalOffset points just past the last header, e.g. 9, so the 10
						// locations fill slots 9–18.
						for (var b = 0; b < lists.GetLocations().Count; b++)
							totalArray[totalOffset + b] = lists.GetLocations()[b];

						elements = totalArray;

						break;
					case Mode.Streaming:
						// The other tabs show the cached lists themselves rather than copies, so
						// flags set below apply to the stored nodes.
						elements = (IReadOnlyList<INamedItem>)lists.GetStreamingLocations();
						break;
					case Mode.Favorites:
						elements = lists.GetFavoriteNodes();
						break;
					case Mode.Multihop:
						elements = (IReadOnlyList<INamedItem>)lists.GetMultihopLocations();
						break;

					default:
						throw new ArgumentOutOfRangeException();
				}

				// Filtering only sets IsVisible; hidden items stay in the built collection.
				var hasFilter = !string.IsNullOrWhiteSpace(this.serversFilter);
				var allMode = GetMode() == Mode.All;
				// Ids already accepted by the filter; later entries with the same id pass
				// automatically, which keeps a parent's children and repeated nodes visible.
				var showedNetworkInfoIds = new HashSet<int>();
				var serverNames = new HashSet<int>();

				// The filter text is also resolved as a host name, so a node whose HostName
				// appears in the result matches even when its text does not.
				var serviceNames = Context.GetHostResolver().ResolveHostAddresses(this.serversFilter);

				foreach (var e1 in elements)
				{
					// A multihop pair is visible when either its entry or its exit matches; the
					// loop stops at the first match, and ids that matched earlier make later pairs
					// with those ends pass too.
					if (e1 is MultihopListItem pair)
					{
						var extracted = true;
						if (hasFilter)
						{
							foreach (var info in new[] { ((NetworkNode)pair.Entry).NetworkInfo, ((NetworkNode)pair.Exit).NetworkInfo })
							{
								var itemVisible =
									serverNames.Contains(info.Id)
									|| info.DisplayName.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0
									|| info.Keywords.Any(s => s.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0)
									|| info.Location.CityName?.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0
									|| info.HostName?.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0
									|| info.HostName != null && serviceNames.Contains(info.HostName);

								if (itemVisible)
								{
									serverNames.Add(info.Id);
								}

								extracted = itemVisible;

								if (itemVisible)
									break;
							}
						}

						pair.IsVisible = extracted;
						// Pairs are compared by their own Id with the selected network, not by
						// entry or exit.
						pair.IsDefault = pair.Id == SelectedNetwork.Id;

						continue;
					}

					if (!(e1 is NetworkNode vm))
						continue;

					bool isVisible;

					if (allMode)
					{
						// In All, a child shows only under an expanded parent; top-level nodes
						// always pass this step.
						isVisible = vm.Parent == null || vm.Parent.IsExpanded;

						// Streaming locations are hidden from the All tree, but the active
						// favorite copies still show.
						if (isVisible && vm.NetworkInfo.IsStreaming && !vm.GetIsActive())
							isVisible = false;

						// Only tree nodes with children act as expandable groups, and flags appear
						// only at the top level; other tabs show a flat list with flags.
						vm.IsGroup = !vm.GetIsActive() && vm.NetworkInfo.HasChildren;
						vm.IsFlagVisible = !vm.HasParent();
					}
					else
					{
						isVisible = true;
						vm.IsGroup = false;
						vm.IsFlagVisible = true;
					}

					// A filter overrides the tree state: a match shows regardless of expansion.
					if (hasFilter)
					{
						var info = vm.NetworkInfo;
						var itemVisible =
							showedNetworkInfoIds.Contains(info.Id)
							|| info.DisplayName.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0
							|| info.Keywords.Any(s => s.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0)
							|| info.Location.CityName?.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0
							|| info.HostName?.IndexOf(this.serversFilter, StringComparison.OrdinalIgnoreCase) >= 0
							|| info.HostName != null && serviceNames.Contains(info.HostName);

						if (itemVisible)
						{
							// A match also reveals its parent and children; the parent may already
							// have been passed, so its IsVisible is set directly, while children
							// later in the list pass through the id set.
							showedNetworkInfoIds.Add(vm.NetworkInfo.Id);

							if (vm.Parent != null)
							{
								vm.Parent.IsVisible = true;
								showedNetworkInfoIds.Add(vm.Parent.NetworkInfo.Id);
							}

							foreach (var child in vm.Children)
							{
								child.IsVisible = true;
								showedNetworkInfoIds.Add(child.NetworkInfo.Id);
							}
						}

						isVisible = itemVisible;
					}

					// Any visible node, with or without a filter, counts as a search hit.
					if (isVisible)
						this.isSearchResult = true;

					vm.IsVisible = isVisible;
					vm.IsDefault = vm.NetworkInfo.Id == SelectedNetwork.Id;
				}

				// Recommended nodes get separators under visible items, except the last visible
				// one in All, where the section ends at a header.
				NetworkNode lastNode = null;
				foreach (var node in lists.GetRecommendedNodes())
				{
					if (node.IsVisible)
						lastNode = node;

					node.ShowSeparator = node.IsVisible;
				}
				if (lastNode != null && allMode)
					lastNode.ShowSeparator = false;


				// A new collection is returned on each rebuild, so bound views receive a new
				// instance rather than change events.
				this.currentServers = new ObservableCollection<INamedItem>( elements );
				return this.currentServers;
			}
		}
		/// <summary>
		/// Any change to the favorites collections forces a rebuild.
		/// </summary>
		void OnServerItemChanged( object e, NotifyCollectionChangedEventArgs i ) {
			RefreshServers( );
		}

		public INamedItem Current {
			get {
				return this.currentItem;
			}
		}

		/// <summary>
		/// The second argument asks to also open the item if it is a collapsed group; non-node
		/// items are only stored as current.
		/// </summary>
		public void SetCurrent( INamedItem e, bool i ) {
			if ( this.currentItem == e )
				return;

			this.currentItem = e;

			if ( e == null )
				return;

			var c = e as NetworkNode;
			if ( c == null )
				return;

			// Selecting a child under a collapsed parent expands the parent first so the item
			// becomes visible.
			if ( c.Parent != null && !c.Parent.IsExpanded ) {
				ExpandParent( c.Parent, true );
				RefreshServers( );
			}

			if ( !i || c.IsExpanded || !c.IsGroup )
				return;

			ExpandParent( c, true );
			RefreshServers( );
		}

		/// <summary>
		/// Each change refreshes the list and raises one more change notification.
		/// </summary>
		public string ServersFilter {
			get {
				return this.serversFilter;
			}
			set {
				if ( value == this.serversFilter )
					return;

				this.serversFilter = value;
				RefreshServers( );

				RaisePropertyChanged( StringResources.GetString( 12572 ) );
			}
		}

		/// <summary>
		/// Returns a non-null marker only for the active tab and null otherwise; the other tag
		/// properties follow the same pattern.
		/// </summary>
		public object TagModeAll {
			get {
				if ( GetMode() == Mode.All ) {
					return "";
				}
				else {
					return null;
				}
			}
		}

		public object TagModeStreaming {
			get {
				if ( GetMode() == Mode.Streaming ) {
					return "";
				}
				else {
					return null;
				}
			}
		}

		public object TagModeFavorites {
			get {
				if ( GetMode() == Mode.Favorites ) {
					return "";
				}
				else {
					return null;
				}
			}
		}

		public object TagModeMultihop {
			get {
				if ( GetMode() == Mode.Multihop ) {
					return "";
				}
				else {
					return null;
				}
			}
		}

		bool canSort;
		public bool CanSort {
			get {
				return this.canSort;
			}
			private set { SetProperty( ref this.canSort, value, StringResources.GetString( 12618 ), null ); }
		}

		bool isStreamingIsNotEmpty;
		public bool StreamingIsNotEmpty {
			get {
				return this.isStreamingIsNotEmpty;
			}
			private set {
				// A second change notification is raised only when the value actually changed.
				if ( SetProperty( ref this.isStreamingIsNotEmpty, value, StringResources.GetString( 12636 ), null ) ) {
					RaisePropertyChanged( StringResources.GetString( 12678 ) );
				}
			}
		}

		private readonly bool showMultihopTab;

		public bool ShowMultihopTab {
			get { return showMultihopTab; }
		}

		/// <summary>
		/// True when the All tab is the only one with content to offer.
		/// </summary>
		public bool OnlyAll {
			get { return !StreamingIsNotEmpty && !ShowMultihopTab; }
		}

		/// <summary>
		/// Reads the cache directly, so it depends on Servers having built cachedLocationLists.
		/// </summary>
		public bool ShowEmptyFavorites {
			get { return GetMode() == Mode.Favorites && this.cachedLocationLists.GetFavoriteNodes().Count == 0; }
		}

		public bool ShowEmptySearchResult
		{
			get { return GetMode() != Mode.Favorites && !isSearchResult && !string.IsNullOrEmpty( ServersFilter ); }
		}

		bool isSearchResult;

		Mode mode;

		protected Mode GetMode() {
			return this.mode;
		}

		private string serversFilter;

		private ObservableCollection<INamedItem> currentServers;

		/// <summary>
		/// Built once per instance and never cleared here; re-sorting happens in place through the
		/// setters.
		/// </summary>
		protected LocationLists cachedLocationLists;

		/// <summary>
		/// Clears only the built collection, not the cached lists, then raises a notification so
		/// bindings read again.
		/// </summary>
		internal void RefreshServers( ) {
			this.currentServers = null;
			RaisePropertyChanged( StringResources.GetString( 12866 ) );
		}

		/// <summary>
		/// Switching tabs raises five notifications, rebuilds, then raises one more.
		/// </summary>
		protected void SetMode( Mode e ) {
			if ( e == this.mode ) return;

			this.mode = e;

			RaisePropertyChanged( StringResources.GetString( 12696 ) );
			RaisePropertyChanged( StringResources.GetString( 12720 ) );
			RaisePropertyChanged( StringResources.GetString( 12756 ) );
			RaisePropertyChanged( StringResources.GetString( 12792 ) );
			RaisePropertyChanged( StringResources.GetString( 12826 ) );
			RefreshServers( );
			RaisePropertyChanged( StringResources.GetString( 12572 ) );
		}

		protected INamedItem currentItem;

		/// <summary>
		/// SortModeTemp holds the choice being edited; SortMode is the applied one, and
		/// lastSortMode records what the cache was last sorted by.
		/// </summary>
		SortMode sortModeTemp;
		SortMode sortMode;
		SortMode? lastSortMode;

		public SortMode SortModeTemp
		{
			get => sortModeTemp;
			set
			{
				SetProperty(ref sortModeTemp, value, StringResources.GetString(12884), null);
			}
		}

		/// <summary>
		/// Setting a new value only triggers a rebuild; the actual re-sort happens in Servers
		/// because lastSortMode no longer matches.
		/// </summary>
		public SortMode SortMode
		{
			get => sortMode;
			private set
			{
				if (value == sortMode)
					return;

				sortMode = value;

				RaisePropertyChanged(StringResources.GetString(12912));

				RefreshServers();
			}
		}

		/// <summary>
		/// Falls back to the enum name for modes without a localized label.
		/// </summary>
		public string SortModeAsString
		{
			get
			{
				if (SortMode == SortMode.ByCountryName)
					return ResourceNames.Servers_ByCountryName.ToString();

				if (SortMode == SortMode.ByPing)
					return ResourceNames.Servers_ByPing.ToString();
				
				return SortMode.ToString();
            }
		}

		/// <summary>
		/// The loop runs over the growing list, so inserted children are visited next and their own
		/// children are inserted after them, flattening the tree depth-first; e.g. [A, C] with
		/// A→[B] becomes [A, B, C].
		/// </summary>
		void InsertChildren( List<NetworkNode> e ) {
			for ( var i = 0; i < e.Count; i++ ) {
				var countryViewModel = e[i];

				if ( countryViewModel.Children.Count == 0 ) {
					continue;
				}

				var list = SortCountryList( countryViewModel.Children ).ToList();
				e.InsertRange( i + 1, list );
			}
		}

		/// <summary>
		/// Walks the network tree recursively, filling lists and returning the number of
		/// non-upgrade networks at this level and below.
		/// </summary>
		int InitData( IEnumerable<NetworkInfo> allNetworks,
			LocationLists lists,
			NetworkNode parent = null,
			NetworkNode pingParent = null) {
			var numValidServers = 0;

			foreach ( var node in allNetworks ) {
				if ( !node.IsUpgrade )
					numValidServers++;

				if ( !node.IsMultihop ) {
					var vm = CreateCountryViewModel( node, parent );
					NetworkNode pingVm = null;
					// Recommended networks and every descendant of one get a twin node in a
					// parallel tree; the two are linked to each other as default child.
					if ( node.IsRecommended || pingParent != null ) {
						pingVm = CreateCountryViewModel( node, pingParent );
						pingVm.SetDefaultChild( vm );
						vm.SetDefaultChild( pingVm );
					}

					// Example: recommended root A with child B gives A in roots, its twin A' in
					// counterparts, B under A and B' under A'. A plain root C with recommended
					// child D puts D' directly in counterparts.
					if ( parent == null ) {
						lists.GetRootNodes().Add( vm );
						if ( pingVm != null ) {
							lists.GetCounterpartNodes().Add( pingVm );
						}
					}
					else {
						parent.Children.Add( vm );
						if ( pingParent != null ) {
							pingParent.Children.Add( pingVm );
						}
						else if ( pingVm != null ) {
							lists.GetCounterpartNodes().Add( pingVm );
						}
					}

					if ( node.IsStreaming ) {
						lists.GetStreamingLocations().Add( vm );
					}

					// Favorites are deduplicated by network id, so a network repeated in the tree
					// is listed once.
					if ( node.IsFavorite
						&& lists.GetFavoriteNodes().All( f => f.NetworkInfo.Id != vm.NetworkInfo.Id ) ) {
						lists.GetFavoriteNodes().Add( vm );
					}

					if ( node.HasChildren ) {
						// Children are walked with this node and its twin as parents, so a
						// recommended branch carries its twin tree down.
						numValidServers += InitData( node.Children, lists, vm, pingVm );
					}
				}
				else {
					// Multihop networks are entry and exit pairs. They go to the multihop lists and
					// are never placed in the country tree.
					var cp = new MultihopListItem( node, new NetworkNode( node.Entry, null),
						new NetworkNode( node.Exit, null) );
					lists.GetMultihopLocations().Add( cp );
					if ( node.IsFavorite
						&& lists.GetFavoriteMultihops().All( f => f.Id != node.Id ) ) {
						lists.GetFavoriteMultihops().Add( cp );
					}
				}
			}

			return numValidServers;
		}

		/// <summary>
		/// Shared ordering applied before any subclass rule: nulls first, equal ids tie, negative
		/// ids ordered among themselves by absolute value and ahead of positive ids, upgrade
		/// entries last, flagged entries first.
		/// </summary>
		private abstract class LocationComparerBase : IComparer<NetworkNode> {
			public int Compare( NetworkNode e, NetworkNode i ) {
				if ( e == null && i == null ) {
					return 0;
				}

				if ( e == null ) {
					return -1;
				}

				if ( i == null ) {
					return 1;
				}

				var l = e.NetworkInfo;
				var k = i.NetworkInfo;
				if ( k.Id == l.Id ) {
					return 0;
				}

				// Two negative ids are ordered by size only, e.g. -1 before -3, with no further
				// rules applied.
				if ( l.Id < 0 && k.Id < 0 ) {
					return Math.Abs( l.Id ).CompareTo( Math.Abs( k.Id ) );
				}

				if ( l.IsUpgrade && !k.IsUpgrade ) {
					return 1;
				}

				if ( k.IsUpgrade && !l.IsUpgrade ) {
					return -1;
				}

				// Only a flagged left-hand entry is checked here, so the result is -1 as soon as
				// it is flagged.
				if ( l.IsFlagged ) {
					return -1;
				}

				if ( k.IsFlagged ) {
					return 1;
				}

				if ( l.Id < 0 && k.Id >= 0 ) {
					return -1;
				}

				if ( k.Id < 0 && l.Id >= 0 ) {
					return 1;
				}

				// Only pairs that no earlier rule has decided reach the name or ping comparison.
				return CompareInternal( e, i );
			}

			protected abstract int CompareInternal( NetworkNode e, NetworkNode i );
		}

		protected readonly IComparer<NetworkNode> nameComparer;
		protected static readonly IComparer<NetworkNode> pingComparer = new PingComparer();
		/// <summary>
		/// Multihop ordering uses whatever comparer this field holds.
		/// </summary>
		protected IComparer<IServerLocation> favoriteComparer;

		IEnumerable<IServerLocation> SortMultihopList(IEnumerable<IServerLocation> e) {
			return e.OrderBy( f => f, favoriteComparer );
		}

		/// <summary>
		/// OrderBy is stable, so entries the comparer ties keep their input order; sort modes other
		/// than these two throw.
		/// </summary>
		IEnumerable<NetworkNode> SortCountryList(IEnumerable<NetworkNode> e) {
			switch ( SortMode ) {
				case SortMode.ByCountryName:
					e = e.OrderBy( f => f, nameComparer );
					break;
				case SortMode.ByPing:
					e = e.OrderBy( f => f, pingComparer );
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			return e;
		}

		/// <summary>
		/// The bound parameter must be a NetworkNode; the cast throws for anything else before the
		/// overridable handler runs.
		/// </summary>
		void OnCommandUpgradeAccount( object e ) {
			var css = (NetworkNode)e;
			OnCommandUpgradeAccount( css );
		}

		void OnCommandChangeModeToAll( object e ) {
			SetMode( Mode.All );
		}

		void OnCommandChangeModeToStreaming( object e ) {
			SetMode( Mode.Streaming );
		}

		void OnCommandChangeModeToFavorites( object e ) {
			SetMode( Mode.Favorites );
		}

		void OnCommandShowHideChildren( object e ){
			var p = (NetworkNode)e;
			ExpandParent( p, !p.IsExpanded );
			RefreshServers( );
		}

		/// <summary>
		/// The parameter must be the sorting panel control; it is hidden before the chosen mode is
		/// applied.
		/// </summary>
		void OnCommandApplySorting(object e){
			((UserControl)e).Visibility = Visibility.Collapsed;
			SortMode = SortModeTemp;
		}

		/// <summary>
		/// Toggles the default mark on a node or multihop pair and ignores every other type.
		/// </summary>
		void OnCommandChangeDefaultServer( object e ) {
			IHasDefault item;
			NetworkInfo network;

			var node = e as NetworkNode;
			if ( node != null ) {
				// The network with id -1 cannot be cleared once it is default.
				if ( node.NetworkInfo.Id == -1 && node.IsDefault )
					return;

				item = node;
				network = node.NetworkInfo;
			}
			else {
				var multihop = e as MultihopListItem;
				if ( multihop == null )
					return;

				item = multihop;
				network = multihop.NetworkInfo;
			}

			item.IsDefault = !item.IsDefault;
			// Clearing the default selects the first network from the tracker instead of leaving
			// nothing selected.
			SelectedNetwork = item.IsDefault ? network : Networks.FirstOrDefault();
			RefreshServers( );
		}

		void OnCommandOpenCurrent( object e ) {
			OnCommandOpenCurrent();
		}

		/// <summary>
		/// Only sets the flag; callers must call RefreshServers so visibility is recomputed.
		/// </summary>
		private void ExpandParent( NetworkNode e, bool i ) {
			e.IsExpanded = i;
		}
	}
}
