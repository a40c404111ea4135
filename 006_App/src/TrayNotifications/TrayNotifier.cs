/*
 * Shows tray balloon messages about the VPN connection, and only while the ShowNotifications
 * setting is on. Initialize shows a one-off firewall notice and hooks two handlers. One runs on
 * external IP results and reports the connected server together with the new IP. The other runs on
 * connection state changes and reports only disconnects.
 */
using App.ConnectionEvents;
using App.Network;
using App.TrayIcon;
using Core.Services;
using Calmedor.ComLib;
using Calmedor.Common.Localization;

namespace TrayNotifications
{
    class TrayNotifier : LoggedServiceBase
    {
        public TrayNotifier(App.Navigation.Context.IClientServices appContext) : base(appContext, nameof(TrayNotifier))
        {
        }

        public void Initialize()
        {
            // The firewall notice needs notifications on and at least one of the two split
            // tunneling restrictions enabled. It is checked only here, so later setting changes do
            // not show it.
            if (GetAppContext().AppSettings.Settings.ShowNotifications &&
                (GetAppContext().AppSettings.Settings.SplitTunneling.LimitConnectivityToVpn || GetAppContext().AppSettings.Settings.SplitTunneling.LimitAppsToVpn))
                GetAppContext().GetWindowDialogs().ShowTrayIconMessage((Calmedor.Localization.ResourceNames.Notification_FirewallActive).ToString(), "", null, 250);

            // Each call of Initialize adds another subscription for both handlers, and each
            // subscription shows its own message.
            GetAppContext().IPFetcher.AddStatusChanged(StoreExternalIP);
            GetAppContext().ConnectManager.ConnectionStateChanged += ConnectManager_ConnectionStateChanged;
        }

        void StoreExternalIP(object sender, IpInfo args)
        {
            if (!GetAppContext().AppSettings.Settings.ShowNotifications)
                return;

            // An IP result that arrives while the state is anything other than Connected is
            // dropped, so the connected message depends on a lookup finishing after the connection
            // is up.
            if (GetAppContext().ConnectManager.GetConnectionState() != ConnectionState.Connected)
                return;

            if (string.IsNullOrWhiteSpace(args?.Ip))
                return;

            // The server name fills placeholder {0} and the external IP fills {1} of the localized
            // text.
            string message = string.Format((Calmedor.Localization.ResourceNames.Notification_Connected).ToString(), GetAppContext().ConnectManager.GetConnectedServer(), args.Ip);
            GetAppContext().GetWindowDialogs().ShowTrayIconMessage(message, "", null, 250);
        }
        void ConnectManager_ConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            if (!GetAppContext().AppSettings.Settings.ShowNotifications)
                return;

            // A null key means no message. Only Disconnected sets one, so all other states stay
            // silent.
            ResourceName newStateTextKey = null;

            if (e.GetState() == ConnectionState.Disconnected)
                newStateTextKey = (Calmedor.Localization.ResourceNames.Notification_Disconnected);

            if (newStateTextKey != null)
                GetAppContext().GetWindowDialogs().ShowTrayIconMessage(newStateTextKey.ToString(), "", null, 250);
        }
    }
}
