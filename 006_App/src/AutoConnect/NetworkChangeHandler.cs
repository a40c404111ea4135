/*
 * Decides whether to connect, disconnect or ask the user when the active network changes, based on
 * the saved auto-connect settings. The constructor hooks two sources: the first account-data load,
 * which handles startup, and VPN connection replacement, which keeps Connection_NetworkChanged
 * subscribed to the current connection's NetworkChanged event. Each network change is mapped to an
 * AutoConnectDefaultAction from the Ethernet setting, a saved Wi-Fi entry matched by SSID, or the
 * secure or insecure Wi-Fi default. The Ask action raises wifiChanged. SetServerFavorite and
 * SetServerHidden take the reply and can store it per network through SaveNetworkAction.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using App.Eventing;
using App.Servers.Events;
using App.ServerSelection;
using App.Vpn;
using AutoConnectSettings;
using Core.Services;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using ResourceLoader;
using WifiNetworks;
using Calmedor.GUI.Core;

namespace AutoConnect
{
	internal class NetworkChangeHandler : LoggedServiceBase, IServerSelector
	{
		/// <summary>
		/// Subscribers for the Ask action. It is changed only through the lock-free add and remove
		/// methods below.
		/// </summary>
		private EventHandler<WifiChangedEventArgs> wifiChanged;

		/// <summary>
		/// Acts on the first account data (connect after start, or the network change the start
		/// was for) and on every network change the service reports.
		/// </summary>
		public NetworkChangeHandler(App.Navigation.Context.IClientServices appContext) : base(appContext, nameof(NetworkChangeHandler))
		{
			appContext.AccountDataLoader.ConnectionInfoChanged += Instance_AccountDataLoaderChanged;
			appContext.ServiceInterface.AddConnectionHandler(OnVpnConnectionChanged);
		}

		public void AddServerChangedHandler(EventHandler<WifiChangedEventArgs> e)
		{
			// Compare-and-swap loop: if another thread replaced wifiChanged after it was read,
			// CompareExchange returns that newer value and the combine is retried on it, so no
			// concurrent subscription is lost.
			EventHandler<WifiChangedEventArgs> eventHandler = wifiChanged;
			EventHandler<WifiChangedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<WifiChangedEventArgs> value = (EventHandler<WifiChangedEventArgs>)Delegate.Combine(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler<WifiChangedEventArgs>>(ref wifiChanged, value, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}

		public void RemoveServerChangedHandler(EventHandler<WifiChangedEventArgs> e)
		{
			// Same retry loop as the add method, using Delegate.Remove. Removing a handler that
			// was never added leaves the list unchanged.
			EventHandler<WifiChangedEventArgs> eventHandler = wifiChanged;
			EventHandler<WifiChangedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<WifiChangedEventArgs> value = (EventHandler<WifiChangedEventArgs>)Delegate.Remove(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler<WifiChangedEventArgs>>(ref wifiChanged, value, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}

		public void SetServerFavorite(WifiChangedEventArgs args, bool rememberMyChoice)
		{
			// Without rememberMyChoice nothing is stored and nothing else happens. With it, the
			// network is saved as IgnoreNetwork.
			if (rememberMyChoice)
				SaveNetworkAction(args, AutoConnectDefaultAction.IgnoreNetwork);
		}

		public async void SetServerHidden(WifiChangedEventArgs args, bool rememberMyChoice)
		{
			if (rememberMyChoice)
			{
				// The choice is stored only on request, but the connect attempt below runs either
				// way.
				SaveNetworkAction(args, AutoConnectDefaultAction.EnableVpn);
			}
			await ConnectVpnAsync();
		}

		private async void Instance_AccountDataLoaderChanged(object sender, ServerSnapshot snapshot)
		{
			// Unsubscribes first so this startup logic runs for the first ConnectionInfoChanged
			// only.
			GetAppContext().AccountDataLoader.ConnectionInfoChanged -= Instance_AccountDataLoaderChanged;
			// Blocks the calling thread, polling every 100 ms, until the updater is no longer
			// busy.
			while (GetAppContext().Updater.IsBusy)
			{
				GetLogger().Debug(StringResources.GetString(29716));
				Thread.Sleep(100);
			}
			// When the given command-line argument is present, the last unhandled network change
			// is replayed through the normal handler instead of applying ConnectAfterStart.
			if (Environment.GetCommandLineArgs().Contains(StringResources.GetString(29782)))
			{
				NetworkChangeInfo networkChangeInfo = GetAppContext().ServiceInterface.Connection.GetLastNonHandledNetworkChange();
				GetLogger().Debug(StringResources.GetString(29860) + networkChangeInfo?.ToString());
				if (networkChangeInfo != null)
				{
					Connection_NetworkChanged(this, networkChangeInfo);
				}
			}
			else if (GetAppContext().AppSettings.Settings.ConnectAfterStart)
			{
				GetLogger().Debug(StringResources.GetString(29822));
				await ConnectVpnAsync();
			}
		}

		private void SaveNetworkAction(WifiChangedEventArgs e, AutoConnectDefaultAction i)
		{
			AutoConnectOptions autoConnect = GetAppContext().AppSettings.Settings.AutoConnectSettings;
			// A null WifiInfo is treated as a wired network, so the single EthernetNetwork setting
			// is overwritten.
			if (e.WifiInfo == null)
			{
				autoConnect.EthernetNetwork = i;
			}
			else
			{
				// A saved Wi-Fi entry is found by SSID. An existing entry is updated in place,
				// including its encryption flag, and a new SSID is appended. Settings are saved in
				// both cases.
				WifiNetwork wifiNetwork = autoConnect.SavedWiFiNetworks.FirstOrDefault((WifiNetwork x) => x.Ssid == e.WifiInfo.Ssid);
				if (wifiNetwork != null)
				{
					wifiNetwork.IsEncrypted = e.WifiInfo.IsSecure;
					wifiNetwork.Action = i;
				}
				else
				{
					WifiNetwork item = new WifiNetwork
					{
						Action = i,
						Ssid = e.WifiInfo.Ssid,
						IsEncrypted = e.WifiInfo.IsSecure
					};
					autoConnect.SavedWiFiNetworks.Add(item);
				}
			}
			GetAppContext().AppSettings.Save();
		}

		private async void Connection_NetworkChanged(object sender, NetworkChangeInfo info)
		{
			// Continues only when AppSettings.HasChanges() returns true.
			if (!GetAppContext().AppSettings.HasChanges())
			{
				return;
			}
			AutoConnectOptions autoConnect = GetAppContext().AppSettings.Settings.AutoConnectSettings;
			if (!autoConnect.IsActive)
			{
				return;
			}
			AutoConnectDefaultAction autoConnectSetting;
			// Ethernet variants share one setting. Wi-Fi without WifiInfo, and any other interface
			// type, is logged and ignored.
			switch (info.NetworkInterfaceType)
			{
			case NetworkInterfaceType.Ethernet:
			case NetworkInterfaceType.GigabitEthernet:
			case NetworkInterfaceType.FastEthernetT:
			case NetworkInterfaceType.Ethernet3Megabit:
			case NetworkInterfaceType.FastEthernetFx:
				autoConnectSetting = autoConnect.EthernetNetwork;
				break;
			case NetworkInterfaceType.Wireless80211:
			{
				if (info.WifiInfo == null)
				{
					GetLogger().Warn(StringResources.GetString(29890));
					return;
				}
				WifiNetwork wifiNetwork = autoConnect.SavedWiFiNetworks.FirstOrDefault((WifiNetwork x) => x.Ssid == info.WifiInfo.Ssid);
				// Example: an unsaved SSID with IsSecure true uses SecureWifi. A saved SSID always
				// uses its own Action, whatever its security.
				autoConnectSetting = ((wifiNetwork != null) ? wifiNetwork.Action : (info.WifiInfo.IsSecure ? autoConnect.SecureWifi : autoConnect.InSecureWifi));
				break;
			}
			default:
				GetLogger().Warn(string.Format(StringResources.GetString(30008), info.NetworkInterfaceType));
				return;
			}
			GetLogger().Debug(string.Format(StringResources.GetString(30072), autoConnectSetting));
			switch (autoConnectSetting)
			{
			case AutoConnectDefaultAction.Ask:
			{
				// The handler is copied to a local so a concurrent removal cannot make it null
				// between the check and the call. For Ethernet, WifiInfo may be null here.
				EventHandler<WifiChangedEventArgs> handler = wifiChanged;
				if (handler != null)
				{
					WifiChangedEventArgs args = new WifiChangedEventArgs
					{
						WifiInfo = info.WifiInfo
					};
					handler(this, args);
				}
				break;
			}
			case AutoConnectDefaultAction.EnableVpn:
				await ConnectVpnAsync();
				break;
			case AutoConnectDefaultAction.DisableVpn:
				await GetAppContext().ConnectManager.DisconnectAsync(false);
				break;
			case AutoConnectDefaultAction.IgnoreNetwork:
				break;
			default:
				throw new ArgumentOutOfRangeException();
			}
		}

		private async Task ConnectVpnAsync()
		{
			// Connects only from Disconnected. Any other state is logged and skipped.
			if (GetAppContext().ConnectManager.GetConnectionState() != ConnectionState.Disconnected)
			{
				GetLogger().Warn(string.Format(StringResources.GetString(30202), GetAppContext().ConnectManager.GetConnectionState()));
				return;
			}
			NetworkInfo network = GetAppContext().GetNetworkTracker().Current;
			if (network == null)
			{
				GetLogger().Warn(StringResources.GetString(30116));
				return;
			}
			// The exit host is optional and is passed as null when the network has no Exit.
			string exitName = network.Exit?.HostName;
			await GetAppContext().ConnectManager.ConnectAsync(network.HostName, exitName, GetAppContext().AppSettings.Settings.VpnType, false, 0, null);
		}

		private void OnVpnConnectionChanged(object sender, ValuePairEventArgs<IVpnConnection> e)
		{
			// Moves the NetworkChanged subscription from the first connection to the second, so
			// only the current connection drives auto-connect decisions.
			if (e.GetFirst() != null)
			{
				e.GetFirst().NetworkChanged -= new EventHandler<NetworkChangeInfo>(Connection_NetworkChanged);
			}
			if (e.GetSecond() != null)
			{
				e.GetSecond().NetworkChanged += new EventHandler<NetworkChangeInfo>(Connection_NetworkChanged);
			}
		}
	}
}
