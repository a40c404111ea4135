/*
 * Models one multihop route as a list entry that pairs an entry location and an exit location with
 * one NetworkInfo. Id and the favorite flag are read from that NetworkInfo. The default and
 * visibility flags live on the item itself and raise change notifications through SetProperty.
 */
using App.Defaults;
using App.Favorites;
using App.Geo;
using App.Localization;
using App.Servers.Items;
using Calmedor.Core.Backend.Api;
using Routes;

namespace MultihopItems
{
	internal class MultihopListItem : ObservableViewModel, IServerLocation, INamedItem, IFavoritable, IHasDefault
	{
		private bool isDefault;

		private bool isVisible;

		private readonly ILocationItemViewModel entry;

		private readonly ILocationItemViewModel exit;

		private readonly NetworkInfo networkInfo;

        public MultihopListItem(NetworkInfo networkInfo, ILocationItemViewModel entry, ILocationItemViewModel exit)
        {
            this.networkInfo = networkInfo;
            this.entry = entry;
            this.exit = exit;
        }

		public ILocationItemViewModel Entry => entry;

		public ILocationItemViewModel Exit => exit;

		public object Item => this;

		/// <summary>
		/// For entry "A" and exit "B" this gives the tab text, then ": A ► B".
		/// </summary>
		public string Name => Calmedor.Localization.ResourceNames.NewMultihopVpn_Tab + ": " + Entry.Name + " ► " + Exit.Name;

		public NetworkInfo NetworkInfo => networkInfo;

        public int Id => NetworkInfo.Id;

        public IServerLocation Clone()
		{
			// The copy clones both locations but reuses the same NetworkInfo, so favorite changes
			// show on both. IsDefault and IsVisible are not copied and start false.
			return new MultihopListItem(NetworkInfo, Entry.Clone(), Exit.Clone());
		}

		public bool IsDefault
		{
			get
			{
				return isDefault;
			}
			set
			{
				SetProperty(ref isDefault, value, "IsDefault");
			}
		}

		public bool IsFavorite
		{
			get
			{
				return NetworkInfo.IsFavorite;
			}
			set
			{
				// The value is written and the notification raised only when the flag actually
				// changes.
				if (value != IsFavorite)
				{
					NetworkInfo.IsFavorite = value;
					RaisePropertyChanged("IsFavorite");
				}
			}
		}

		public bool IsVisible
		{
			get
			{
				return isVisible;
			}
			set
			{
				SetProperty(ref isVisible, value, "IsVisible");
			}
		}
	}
}
