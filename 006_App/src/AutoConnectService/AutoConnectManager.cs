/*
 * Decides whether to bring the VPN up or down when the network changes, using per-network actions
 * kept in the app settings. Network changes reach OnNetworkChanged, which maps the interface type
 * and, for Wi-Fi, the SSID or security to an AutoConnectDefaultAction. It then connects,
 * disconnects, does nothing, or raises stateChanged so the user can be asked. The user's answer
 * comes back through SetItemSelected or SetItemVisible, which store the choice through
 * SaveNetworkAction and may connect. OnAccountDataLoaded does the startup work, and
 * OnConnectionChanged moves the NetworkChanged subscription from one event source to another.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CKI4wiBctNi04PZbaQw;
using DlbR0WBwjPcU0fW52Hg;
using eu17KJBM8UZtOpNWsQS;
using fRKJSlvkX9qiV4hoKVd;
using fSWwW2BGoM0Ug36vS3d;
using gpyCWHGLpvVeNOMPwhT;
using gV2JWB47wG1nw6sRLBh;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Model.ConnectionEvents;
using qPvM7AGC6EcXx1OnHS4;

namespace AutoConnectService
{
    internal class AutoConnectManager : mi6fbfv5xW5WLj8Jt3B, IConnectionStateSource
    {
        /// <summary>
        /// Backing delegate for the Ask path. It is null while nobody is subscribed, which the
        /// null-conditional Invoke in OnNetworkChanged allows for.
        /// </summary>
        private EventHandler<ConnectionInfo> stateChanged;

        [SpecialName]
        public void AddStateChanged(EventHandler<ConnectionInfo> e)
        {
            // Lock-free add: it builds the combined delegate and publishes it only if the field
            // still holds the value read. If another thread changed it first, CompareExchange
            // returns that newer value and the loop retries, so concurrent subscriptions are not
            // lost.
            EventHandler<ConnectionInfo> eventHandler = stateChanged;
            EventHandler<ConnectionInfo> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<ConnectionInfo> value = (EventHandler<ConnectionInfo>)Delegate.Combine(eventHandler2, e);
                eventHandler = Interlocked.CompareExchange(ref stateChanged, value, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        [SpecialName]
        public void RemoveStateChanged(EventHandler<ConnectionInfo> e)
        {
            // Same compare-and-swap retry loop as AddStateChanged. Delegate.Remove yields null
            // once the last handler is gone, which silences the Ask notification.
            EventHandler<ConnectionInfo> eventHandler = stateChanged;
            EventHandler<ConnectionInfo> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<ConnectionInfo> value = (EventHandler<ConnectionInfo>)Delegate.Remove(eventHandler2, e);
                eventHandler = Interlocked.CompareExchange(ref stateChanged, value, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        public void SetItemSelected(ConnectionInfo info, bool isSelected)
        {
            // Only a positive selection is recorded. It stores IgnoreNetwork, so later changes to
            // this network trigger no action.
            if (!isSelected)
            {
                return;
            }

            SaveNetworkAction(info, AutoConnectDefaultAction.IgnoreNetwork);
        }

        /// <summary>
        /// Callers cannot await this method. The connect is attempted whether or not the choice is
        /// remembered. Remembering stores EnableVpn, so the same network later connects without
        /// asking.
        /// </summary>
        public async void SetItemVisible(ConnectionInfo info, bool rememberMyChoice)
        {
            if (rememberMyChoice)
            {
                SaveNetworkAction(info, AutoConnectDefaultAction.EnableVpn);
            }
            await ConnectAsync();
        }

        private async void OnAccountDataLoaded(object sender, DamNjm4m6j9XSkGOC6u e)
        {
            UlSFaZZ5og().AccountDataLoader.ulMzKquUyI(OnAccountDataLoaded);

            // Polls every 100 ms until the updater is idle. This runs before the first await, so
            // Thread.Sleep blocks the thread that raised the event.
            while (UlSFaZZ5og().Updater.IsBusy)
            {
                zIWFxjuIy5().Debug(LookupString(26530));
                Thread.Sleep(100);
            }

            // With this argument present, the ConnectAfterStart check and the connect are skipped.
            // Without it, ConnectAfterStart being off returns early, and the pending-change replay
            // below is skipped too.
            if (!Environment.GetCommandLineArgs().Contains(LookupString(26596)))
            {
                if (!UlSFaZZ5og().AppSettings.Settings.ConnectAfterStart)
                {
                    return;
                }

                zIWFxjuIy5().Debug(LookupString(26636));
                await ConnectAsync();
            }

            // Replays a network change that was recorded but not yet handled, sending it through
            // the same path as live events.
            NetworkChangeInfo networkChangeInfo = (NetworkChangeInfo)UlSFaZZ5og().ServiceInterface.Connection.GetLastNonHandledNetworkChange();
            zIWFxjuIy5().Debug(LookupString(26674) + networkChangeInfo);
            if (networkChangeInfo != null)
            {
                OnNetworkChanged(this, networkChangeInfo);
            }
        }

        private async void OnNetworkChanged(object sender, NetworkChangeInfo info)
        {
            // Two gates, a settings check and the auto-connect IsActive flag. Failing either one
            // leaves the change unhandled.
            if (!UlSFaZZ5og().AppSettings.dtkhjbjsPe())
            {
                return;
            }

            Fe6JcGGeWLfFoLgUDl1 autoConnect = UlSFaZZ5og().AppSettings.Settings.VUUt7UmnEO;
            if (!autoConnect.IsActive)
            {
                return;
            }

            AutoConnectDefaultAction action;
            NetworkInterfaceType interfaceType = info.NetworkInterfaceType;
            // Example: GigabitEthernet uses the EthernetNetwork action. Wireless80211 uses a saved
            // entry for the SSID, or else SecureWifi or InSecureWifi depending on IsSecure. Any
            // other type, such as Loopback, logs a warning and returns.
            switch (interfaceType)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    action = autoConnect.EthernetNetwork;
                    break;
                case NetworkInterfaceType.Wireless80211:
                    if (info.WifiInfo == null)
                    {
                        zIWFxjuIy5().Warn(LookupString(26704));
                        return;
                    }

                    // Exact SSID match, and the first matching entry wins.
                    TX7ofhGYyDiFSvaZBIs savedNetwork = autoConnect.SavedWiFiNetworks.FirstOrDefault(network => network.Ssid == info.WifiInfo.Ssid);
                    if (savedNetwork != null)
                    {
                        action = savedNetwork.Action;
                    }
                    else
                    {
                        action = info.WifiInfo.IsSecure ? autoConnect.SecureWifi : autoConnect.InSecureWifi;
                    }
                    break;
                default:
                    zIWFxjuIy5().Warn(string.Format(LookupString(26822), interfaceType));
                    return;
            }

            zIWFxjuIy5().Debug(string.Format(LookupString(26886), action));
            // Ask sends a ConnectionInfo holding only WifiInfo, which is null for Ethernet.
            // SaveNetworkAction later uses that null to choose the Ethernet setting over the Wi-Fi
            // list. An unknown action throws inside an async void method, so no caller can catch
            // it.
            switch (action)
            {
                case AutoConnectDefaultAction.Ask:
                    stateChanged?.Invoke(this, new ConnectionInfo { WifiInfo = info.WifiInfo });
                    break;
                case AutoConnectDefaultAction.EnableVpn:
                    await ConnectAsync();
                    break;
                case AutoConnectDefaultAction.DisableVpn:
                    await UlSFaZZ5og().ConnectManager.iwPzxea8QH(false);
                    break;
                case AutoConnectDefaultAction.IgnoreNetwork:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private async Task ConnectAsync()
        {
            // Connects only from Disconnected; any other state logs and returns. This keeps
            // repeated triggers from starting overlapping attempts.
            if (UlSFaZZ5og().ConnectManager.XYozs9XNDR() != ConnectionState.Disconnected)
            {
                zIWFxjuIy5().Warn(string.Format(LookupString(27016), UlSFaZZ5og().ConnectManager.XYozs9XNDR()));
                return;
            }

            // Needs a current network entry; if there is none, it logs a warning and does not
            // connect.
            NetworkInfo network = ((SVg0uEBKMb6C8aJmUQn)UlSFaZZ5og().KPrrFmoRNx()).Current;
            if (network == null)
            {
                zIWFxjuIy5().Warn(LookupString(26930));
                return;
            }

            await UlSFaZZ5og().ConnectManager.a5lzjM2Hm7(network.OQ36Xb6ygA, UlSFaZZ5og().AppSettings.Settings.uWobos5xM6, false, 0, null);
        }

        private void OnConnectionChanged(object sender, I9pjciBovHbonsI3oWM<LwfDkEBsSi29mrTnfrW> e)
        {
            // Detaches the handler from the first object and attaches it to the second. Either one
            // may be null, and null is skipped.
            if (e.Gbdlp3SRXC() != null)
            {
                e.Gbdlp3SRXC().NetworkChanged -= OnNetworkChanged;
            }

            if (e.QrwlJUD0tk() != null)
            {
                e.QrwlJUD0tk().NetworkChanged += OnNetworkChanged;
            }
        }

        /// <summary>
        /// Upsert: with Wi-Fi info, the entry is found by SSID and then added or updated with the
        /// action and encryption flag. Without Wi-Fi info, the Ethernet default is overwritten. The
        /// settings are saved on every call.
        /// </summary>
        private void SaveNetworkAction(ConnectionInfo info, AutoConnectDefaultAction action)
        {
            if (info.WifiInfo != null)
            {
                TX7ofhGYyDiFSvaZBIs savedNetwork = UlSFaZZ5og().AppSettings.Settings.VUUt7UmnEO.SavedWiFiNetworks.FirstOrDefault(network => network.Ssid == info.WifiInfo.Ssid);
                if (savedNetwork == null)
                {
                    UlSFaZZ5og().AppSettings.Settings.VUUt7UmnEO.SavedWiFiNetworks.Add(new TX7ofhGYyDiFSvaZBIs
                    {
                        Action = action,
                        Ssid = info.WifiInfo.Ssid,
                        IsEncrypted = info.WifiInfo.IsSecure,
                    });
                }
                else
                {
                    savedNetwork.IsEncrypted = info.WifiInfo.IsSecure;
                    savedNetwork.Action = action;
                }
            }
            else
            {
                UlSFaZZ5og().AppSettings.Settings.VUUt7UmnEO.EthernetNetwork = action;
            }

            UlSFaZZ5og().AppSettings.Save();
        }

        /// <summary>
        /// Resolves a string by numeric id from the resource loader.
        /// </summary>
        internal static string LookupString(int id)
        {
            return (string)ResourceLoader.Resources.GetString(id);
        }
    }
}
