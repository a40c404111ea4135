/*
 * Wraps a backend network record as a bindable list item. Id, display name and description are
 * read live from the wrapped record on every access. Visibility and a flag value converted once at
 * construction are held as observable state and raised through SetProperty. Tooltip shows the name
 * alone, or joins name, a resource-string separator and the description.
 */
namespace App.NetworkList;

internal class NetworkItemViewModel : App.Localization.ObservableViewModel, App.Network.Info.INetworkInfo
{
	private object flag;

	private bool isVisible;

	private readonly Calmedor.Core.Backend.Api.NetworkInfo networkInfo;

	/// <summary>
	/// The int Id is cast to short, so values outside short's range wrap rather than throw in an
	/// unchecked context.
	/// </summary>
	public short Id => (short)GetNetworkId(NetworkInfo);

	public string NetworkInfoDisplayName => (string)GetDisplayName(NetworkInfo);

	public string NetworkInfoDescription => NetworkInfo.Description;

	public Calmedor.Core.Backend.Api.NetworkInfo NetworkInfo => networkInfo;

	public bool IsVisible
	{
		get
		{
			return isVisible;
		}
		set
		{
			SetProperty(ref isVisible, value, (string)GetResourceString(8888));
		}
	}

	/// <summary>
	/// If the description is null or empty the tooltip is just the display name; otherwise it is
	/// display name, separator string, then description.
	/// </summary>
	public string Tooltip => (!HasNetworkInfoDescription) ? NetworkInfoDisplayName : (string)ConcatStrings(NetworkInfoDisplayName, GetResourceString(2772), NetworkInfoDescription);

	public bool HasNetworkInfoDescription => !IsEmptyText(NetworkInfoDescription);

	public object Flag
	{
		get
		{
			return flag;
		}
		private set
		{
			SetProperty(ref flag, value, ResourceLoader.StringResources.GetString(8910));
		}
	}

	/// <summary>
	/// Items start visible. Flag is assigned through its setter, so a change notification is raised
	/// even during construction.
	/// </summary>
	public NetworkItemViewModel(Calmedor.Core.Backend.Api.NetworkInfo e)
	{
		ResourceLoader.StringResources.Initialize();
		Startup5.Bootstrap2.Run2();
		networkInfo = e;
		isVisible = true;
		Flag = ConvertFlag(e.Flag);
	}

	internal static object ConvertFlag(object e)
	{
		return ResourceLoaders.ResourceLoader.GetUri(e);
	}

	/// <summary>
	/// Any argument other than a backend NetworkInfo throws InvalidCastException.
	/// </summary>
	internal static int GetNetworkId(object e)
	{
		return ((Calmedor.Core.Backend.Api.NetworkInfo)e).Id;
	}

	internal static object GetDisplayName(object e)
	{
		return ((Calmedor.Core.Backend.Api.NetworkInfo)e).DisplayName;
	}

	internal static object GetResourceString(int e)
	{
		return ResourceLoader.StringResources.GetString(e);
	}

	internal static object ConcatStrings(object e, object i, object o)
	{
		return string.Concat((string)e, (string)i, (string)o);
	}

	internal static bool IsEmptyText(object e)
	{
		// Both null and "" count as empty; a whitespace-only string does not.
		return string.IsNullOrEmpty((string)e);
	}
}
