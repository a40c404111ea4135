/*
 * Shows tray balloon messages about firewall and connection state. One message may appear at
 * subscription time, when notifications are on and either firewall option is set. Later messages
 * come from IP address changes while connected and from disconnection. Every path checks
 * ShowNotifications when it runs, so changing that setting takes effect without subscribing again.
 */
using Resources = Calmedor.Localization.ResourceNames;

namespace Tray.Notifications
{
    internal class TrayNotifier : fRKJSlvkX9qiV4hoKVd.mi6fbfv5xW5WLj8Jt3B
    {
        public void SubscribeEvents()
        {
            if (UlSFaZZ5og().AppSettings.Settings.ShowNotifications)
            {
                var firewallSettings = UlSFaZZ5og().AppSettings.Settings.rF9tPnrXKF;
                if (firewallSettings.dat1gQEJJs || firewallSettings.LimitAppsToVpn)
                    UlSFaZZ5og().HYor59gs3S().ShowTrayIconMessage(Resources.Notification_FirewallActive.ToString(), "", null, 250);
            }

            // Both handlers are registered even when notifications are off, which is why each
            // handler checks the setting again.
            UlSFaZZ5og().IPFetcher.i1Fz0u3wZQ(OnIpAddressChanged);
            UlSFaZZ5og().ConnectManager.ConnectionStateChanged += OnConnectionStateChanged;
        }

        private void OnIpAddressChanged(object e, lVV6AXBDi14hfv1ReUZ.XEGUZpBBFyY5e1WFEm1 i)
        {
            if (!UlSFaZZ5og().AppSettings.Settings.ShowNotifications)
                return;

            if (UlSFaZZ5og().ConnectManager.XYozs9XNDR() != Calmedor.ComLib.ConnectionState.Connected)
                return;

            // An address equal to one fixed resource string is never announced.
            if (i.IPAddress == ResourceLoader.Resources.GetString(10154))
                return;

            // Format argument {0} is the value from the connection manager and {1} is the new
            // address.
            string p = string.Format(Resources.Notification_Connected.ToString(), UlSFaZZ5og().ConnectManager.IxKznMcIX8(), i.IPAddress);
            UlSFaZZ5og().HYor59gs3S().ShowTrayIconMessage(p, "", null, 250);
        }

        private void OnConnectionStateChanged(object e, aGbppBW0IrHmFyoBSdS.ekMwYTWUF9rT4aTPUSK i)
        {
            if (!UlSFaZZ5og().AppSettings.Settings.ShowNotifications)
                return;

            Calmedor.Common.Localization.ResourceName resourceName = null;
            // Only Disconnected produces a message; every other state leaves resourceName null and
            // returns below.
            if (i.qcFgHlqZjf() == Calmedor.ComLib.ConnectionState.Disconnected)
                resourceName = Resources.Notification_Disconnected;

            if (resourceName == null)
                return;

            UlSFaZZ5og().HYor59gs3S().ShowTrayIconMessage(resourceName.ToString(), "", null, 250);
        }
    }
}
