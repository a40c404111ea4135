/*
 * Pairs an entry and an exit network as one connection entry. Its int Id is rebuilt on every read
 * from both endpoints' short Ids via ByteConverter.CombineToInt32.
 */
namespace App.Routing;

internal class RouteLink : App.Localization.ObservableViewModel, App.Connections.IConnectionEntry
{
	private readonly App.Network.Info.INetworkInfo entry;

	private readonly App.Network.Info.INetworkInfo exit;

	public App.Network.Info.INetworkInfo Entry => entry;

	public App.Network.Info.INetworkInfo Exit => exit;

	public int Id => CombineIds(GetNodeId(Entry), GetNodeId(Exit));

	/// <summary>
	/// Endpoints are stored as given; if either is null, reading Id throws when GetNodeId
	/// dereferences it.
	/// </summary>
	public RouteLink(App.Network.Info.INetworkInfo entry, App.Network.Info.INetworkInfo exit)
	{
		ResourceLoader.StringResources.Initialize();
		Startup5.Bootstrap2.Run2();
		this.entry = entry;
		this.exit = exit;
	}

	internal static short GetNodeId(object e)
	{
		return ((App.Network.Info.INetworkInfo)e).Id;
	}

	internal static int CombineIds(short e, short i)
	{
		return ByteConversion.ByteConverter.CombineToInt32(e, i);
	}
}
