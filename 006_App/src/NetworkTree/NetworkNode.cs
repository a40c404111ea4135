/*
 * Wraps a NetworkInfo record as a node in a tree of network locations and exposes its data to a
 * view with change notifications. Each node has a fixed parent, a mutable child list and an
 * optional default child that mirrors its default and favorite changes. Setting IsDefault pushes
 * the value down to the default child and raises a notification on the parent, whose combined
 * default state depends on its children. Ping values become display text and a three-level
 * quality.
 */
using App.Defaults;
using App.Favorites;
using App.Geo;
using App.Localization;
using App.Servers.Items;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using ResourceLoading;
using System.Collections.Generic;
using System.Linq;
using VpnApp.Theme.Contracts.LocationsPage;

namespace NetworkTree
{
    internal class NetworkNode:
        ObservableViewModel,
        ILocationItemViewModel,
        INamedItem,
        IFavoritable,
        IHasDefault
    {
        private bool _isVisible;
        private bool _isDefault;
        private object _flag;
        private bool _isExpanded;
        private bool _isGroup;
        private bool _showSeparator;
        private bool _isFlagVisible;
        private bool _isActive;
        /// <summary>
        /// Optional child that receives this node's IsDefault value and a copy of its
        /// favorite-change notification; null when none has been set.
        /// </summary>
        private NetworkNode _defaultChild;

        /// <summary>
        /// Fixed at construction; null marks a top-level node, which HasParent reports.
        /// </summary>
        private readonly NetworkNode _parent;
        private readonly List<NetworkNode> _children;
        private readonly NetworkInfo _networkInfo;

        /// <summary>
        /// The new node is not added to the parent's Children here, so the caller must do that. The
        /// flag image is loaded once from the info's Flag value and is not refreshed later.
        /// </summary>
        public NetworkNode(NetworkInfo e, NetworkNode i)
        {
            _networkInfo = e;
            _parent = i;
            ShowSeparator = true;
            _children = new List<NetworkNode>();
            Flag = ResourceLoaders.ResourceLoader.GetUri(NetworkInfo.Flag);
        }

        /// <summary>
        /// Active state is a plain field with no change notification, unlike the bound properties
        /// below.
        /// </summary>
        public bool GetIsActive()
        {
            return _isActive;
        }

        public void SetIsActive(bool e)
        {
            _isActive = e;
        }

        public NetworkNode GetDefaultChild()
        {
            return _defaultChild;
        }

        public void SetDefaultChild(NetworkNode e)
        {
            _defaultChild = e;
        }

        public bool HasParent()
        {
            return Parent != null;
        }

        public NetworkNode Parent=> _parent;

        public List<NetworkNode> Children=> _children;

        public NetworkInfo NetworkInfo=> _networkInfo;

        public string NetworkInfoDisplayName=> NetworkInfo.DisplayName;

        public string NetworkInfoDescription=> NetworkInfo.Description;

        public bool HasNetworkInfoDescription=> !string.IsNullOrEmpty(NetworkInfoDescription);

        public bool IsUpgradeNetworkInfo=> NetworkInfo.IsUpgrade;

        public bool IsCustomNetworkInfo=> NetworkInfo.IsCustom;

        public bool IsUnlimitedFree=> NetworkInfo.IsUnlimitedFree;

        public bool IsLabelBold=> NetworkInfo.IsLabelBold;

        public bool IsLabelBestEffort=> NetworkInfo.IsLabelBestEffort;

        public bool IsLabelPreferred=> NetworkInfo.IsLabelPreferred;

        public bool IsFlagVisible
        {
            get => _isFlagVisible;
            set => SetProperty(ref _isFlagVisible, value, ResourceLoader.StringResources.GetString(13008));
        }

        public bool ShowSeparator
        {
            get => _showSeparator;
            set => SetProperty(ref _showSeparator, value, ResourceLoader.StringResources.GetString(13038));
        }

        public bool IsGroup
        {
            get => _isGroup;
            set =>
                SetProperty(ref _isGroup, value, ResourceLoader.StringResources.GetString(13068));
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set =>
                SetProperty(ref _isExpanded, value, ResourceLoader.StringResources.GetString(13086));
        }

        public object Flag
        {
            get => _flag;
            protected set => SetProperty(ref _flag, value, ResourceLoader.StringResources.GetString(8910));
        }

        public bool IsFavorite
        {
            get => NetworkInfo.IsFavorite;
            set
            {
                // The favorite state lives in NetworkInfo, not in this node; an unchanged value
                // returns early so no notification is raised.
                if (value == IsFavorite)
                {
                    return;
                }
                NetworkInfo.IsFavorite = value;
                RaisePropertyChanged(ResourceLoader.StringResources.GetString(13110));
                // The default child shows the same favorite state, so it is told to refresh as
                // well.
                NetworkNode i = GetDefaultChild();
                if (i == null)
                {
                    return;
                }
                i.RaisePropertyChanged(ResourceLoader.StringResources.GetString(13110));
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value, ResourceLoader.StringResources.GetString(8888));
        }

        public bool IsDefault
        {
            get => _isDefault;
            set
            {
                // SetProperty returning false means the value did not change, which ends the
                // cascade with no further notifications.
                if (!SetProperty(ref _isDefault, value, ResourceLoader.StringResources.GetString(13134)))
                {
                    return;
                }
                if (GetDefaultChild() != null)
                {
                    // Propagates one level down; the child's own setter continues the chain to its
                    // default child and its parent.
                    GetDefaultChild().IsDefault = value;
                }
                RaisePropertyChanged(ResourceLoader.StringResources.GetString(13156));
                NetworkNode parent = Parent;
                if (parent == null)
                {
                    return;
                }
                // The parent's IsDefaultOrChildIsDefault reads its children's IsDefault, so the
                // parent must be notified too.
                parent.RaisePropertyChanged(ResourceLoader.StringResources.GetString(13156));
            }
        }

        public bool IsDefaultOrChildIsDefault
        {
            get
            {
                if (!IsDefault)
                {
                    // Only direct children are checked, not deeper descendants.
                    return Children.Any(e => e.IsDefault);
                }
                return true;
            }
        }

        public string PingAsString {
            get {
                long? ping = Ping;
                if (!ping.HasValue)
                {
                    // No measured ping gives null rather than an empty string.
                    return null;
                }
                long? num = ping;
                // A ping of 42 gives "42", then a separator string from resources, then the
                // milliseconds unit text.
                return num.ToString() + ResourceLoader.StringResources.GetString(13210) + ResourceNames.Servers_ms?.ToString();
            }
        }

        public PingQuality PingQuality
        {
            get
            {
                long? ping = Ping;
                // The & with HasValue stops a null ping, whose default value is 0, from counting
                // as Good; null falls through both checks to Bad. For example, 99 is Good, 100 to
                // 249 is Middle, and 250 or more is Bad.
                if (((ping.GetValueOrDefault() < 100L) & ping.HasValue)) {
                    return PingQuality.Good;
                }
                ping = Ping;

                if (((ping.GetValueOrDefault() < 250L) & ping.HasValue)) {
                    return PingQuality.Middle;
                }
                return PingQuality.Bad;
            }
        }

        /// <summary>
        /// Returns the node itself, so a view bound to Item gets the whole node.
        /// </summary>
        public object Item => this;

        public string Name
        {
            get
            {
                // A description is appended after a separator string from resources; without one
                // only the display name is shown.
                if (!(string.IsNullOrEmpty(NetworkInfoDescription)))
                {
                    return NetworkInfoDisplayName + ResourceLoader.StringResources.GetString(2772)
                           + NetworkInfoDescription;
                }
                return NetworkInfoDisplayName;
            }
        }

        public long? Ping=> NetworkInfo.Ping;

        public ILocationItemViewModel Clone()
        {
            // The clone shares the same NetworkInfo and parent but starts with no children, no
            // default child and all flags reset, apart from ShowSeparator being true again.
            return new NetworkNode(NetworkInfo, Parent);
        }

        public override string ToString()
        {
            // Favorites get a resource-defined prefix before the info's own text.
            if (IsFavorite)
            {
                return ResourceLoader.StringResources.GetString(13216)
                       + NetworkInfo?.ToString();
            }
            return NetworkInfo.ToString();
        }
    }
}
