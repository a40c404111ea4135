/*
 * Reacts to network changes by choosing, per network, whether to connect the VPN, disconnect it,
 * ask the user or do nothing. Changes from the active detector reach OnNetworkChanged, which reads
 * the auto-connect settings: one action shared by wired interfaces, and for Wi-Fi a saved per-SSID
 * rule or else the secure or insecure default. The Ask action raises ConnectionChanged, and the
 * answer comes back through HandleConnectionEvent or HandleAutoConnectChoice, which can store it
 * as a rule. After account data loads, a pending network change or the connect-after-start setting
 * is handled once.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.ComLib;
using Calmedor.Configuration;
using PairEvents;
using WifiAutoConnect;

namespace AutoConnect
{
	internal partial class NetworkAutoConnector : IApiSession, INetworkChangeHandler
	{

		public event EventHandler<WifiConnectedEventArgs> ConnectionChanged;

        /// <summary>
        /// Only stores the choice, as IgnoreNetwork; with rememberMyChoice false nothing happens
        /// and the VPN state is left alone.
        /// </summary>
        public void HandleConnectionEvent(WifiConnectedEventArgs e, bool rememberMyChoice)
        {
	        if (!rememberMyChoice)
		        return;
	        
	        AddCurrentNetworkToAutoConnectList(e, AutoConnectDefaultAction.IgnoreNetwork);
        }

		/// <summary>
		/// Connects whether or not the choice is remembered; when it is, the network is first saved
		/// as EnableVpn so later changes connect without asking.
		/// </summary>
		public async void HandleAutoConnectChoice(WifiConnectedEventArgs args, bool rememberMyChoice)
		{
			if (rememberMyChoice)
				AddCurrentNetworkToAutoConnectList(args, AutoConnectDefaultAction.EnableVpn);

			await ConnectAsync();
		}

		private async void OnAccountDataLoaded(object sender, AccountLoadedEventArgs e)
		{
			// Unsubscribing first makes this startup step run once, even if account data is loaded
			// again.
			GetApplication().AccountDataLoader.RemoveAccountLoaded(new EventHandler<AccountLoadedEventArgs>(OnAccountDataLoaded));

            // Polls every 100 ms until the updater is idle, blocking the calling thread meanwhile.
            while (GetApplication().Updater.IsBusy)
            {
	            GetLogger().Debug("AccountDataLoader is busy, delay network change by 100ms");
	            Thread.Sleep(100);
            }

            // With -gconnect, the last unhandled network change is replayed through the normal
            // rules instead of using ConnectAfterStart; with none pending, nothing happens.
            if (Environment.GetCommandLineArgs().Contains("-gconnect"))
			{
				var info = ((ServiceContext)GetApplication().ServiceInterface).Connection.GetLastNonHandledNetworkChange();
				GetLogger().Debug("No network change handled yet. HandleAddress: " + info?.ToString());

				if (info == null)
					return;

				OnNetworkChanged(this, info);
				return;
			}
			
			if (GetApplication().AppSettings.Settings.ConnectAfterStart)
			{
				GetLogger().Debug("Aborting network change because of -gconnect arg");
				await ConnectAsync();
			}
		}

        private async void OnNetworkChanged(object sender, NetworkChangeInfo info)
		{
			if (!GetApplication().AppSettings.IsAutoConnectEnabled())
				return;

			var autoConnectInfo = GetApplication().AppSettings.Settings.AutoConnect;
			if (!autoConnectInfo.IsActive)
				return;

            AutoConnectDefaultAction action;

            // Five Ethernet types share one action; any type other than these and Wireless80211 is
            // logged and dropped.
            switch (info.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetFx:
                    action = autoConnectInfo.EthernetNetwork;
                    break;
                case NetworkInterfaceType.Wireless80211:
                    if (info.WifiInfo == null)
                    {
	                    GetLogger().Warn("Network change without Wi-Fi info");
	                    return;
                    }
                    // The SSID match is exact and the first saved rule wins, so a saved rule
                    // overrides the SecureWifi or InSecureWifi default.
                    var savedNetwork = autoConnectInfo.SavedWiFiNetworks.FirstOrDefault(p => p.Ssid == info.WifiInfo.Ssid);
                    if (savedNetwork != null)
                        action = savedNetwork.Action;
                    else
	                    action = info.WifiInfo.IsSecure ? autoConnectInfo.SecureWifi : autoConnectInfo.InSecureWifi;
                    break;
                default:
	                GetLogger().Warn(string.Format("Unsupported network interface type {0}", info.NetworkInterfaceType));
	                return;
            }

			GetLogger().Debug(string.Format("Network change action={0}", action));

			switch (action)
			{
				case AutoConnectDefaultAction.Ask:
					// The event carries only the Wi-Fi info, null for Ethernet;
					// AddCurrentNetworkToAutoConnectList treats that null as a choice for the
					// Ethernet action.
					ConnectionChanged?.Invoke(this, new WifiConnectedEventArgs {WifiInfo = info.WifiInfo});
					break;
				case AutoConnectDefaultAction.EnableVpn:
					await ConnectAsync();
					break;
				case AutoConnectDefaultAction.DisableVpn:
					await GetApplication().ConnectManager.DisconnectAsync(false);
					break;
				case AutoConnectDefaultAction.IgnoreNetwork:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private async Task ConnectAsync()
		{
			// Connects only from Disconnected, so a session that is connecting or connected is not
			// restarted.
			if (GetApplication().ConnectManager.GetConnectionState() != ConnectionState.Disconnected)
			{
				GetLogger().Warn(string.Format("Skipping connect, connection state is {0}", GetApplication().ConnectManager.GetConnectionState()));
				return;
			}

			var network = GetApplication().GetNetworkInfoEnumerator().Current;
			if (network == null)
			{
				GetLogger().Warn("No network available to connect to");
				return;
			}

			await GetApplication().ConnectManager.ConnectAsync(network.Hostname, GetApplication().AppSettings.Settings.VpnProtocol, false, 0, null);
		}

		private void OnNetworkDetectorChanged(object sender, PairEventArgs<NetworkChangeDetector> e)
		{
			// Moves the subscription from the old detector (first) to the new one (second) so only
			// the active detector's changes arrive; either may be null.
			if (e.GetFirst() != null)
				e.GetFirst().NetworkChanged -= new EventHandler<NetworkChangeInfo>(OnNetworkChanged);
			if (e.GetSecond() != null)
				e.GetSecond().NetworkChanged += new EventHandler<NetworkChangeInfo>(OnNetworkChanged);
		}

		private void AddCurrentNetworkToAutoConnectList(WifiConnectedEventArgs e, AutoConnectDefaultAction action)
		{
			if (e.WifiInfo == null)
			{
				GetApplication().AppSettings.Settings.AutoConnect.EthernetNetwork = action;
				GetApplication().AppSettings.Save();
				return;
			}

			var savedNetworks = GetApplication().AppSettings.Settings.AutoConnect.SavedWiFiNetworks;
			// An existing rule for the SSID is updated in place rather than duplicated; settings
			// are saved in both branches.
			var existing = savedNetworks.FirstOrDefault(n => n.Ssid == e.WifiInfo.Ssid);
			if (existing != null)
			{
				existing.IsEncrypted = e.WifiInfo.IsSecure;
				existing.Action = action;
			}
			else
			{
				var info = new WifiNetworkRule();
				info.Action = action;
				info.Ssid = e.WifiInfo.Ssid;
				info.IsEncrypted = e.WifiInfo.IsSecure;
				savedNetworks.Add(info);
			}

			GetApplication().AppSettings.Save();
		}
    }
}
