/*
 * Drives tray balloon notifications from VPN state and settings, and periodically offers a
 * web-content balloon window. StartMonitoring shows a firewall notice when filtering rules are on,
 * then hooks IpFetched and OnConnectionStateChanged to the IP fetcher and connection manager.
 * Reaching the Connected state with a Connected account starts a repeating timer. Its ticks
 * marshal ShowWhatsNewWindow onto the dispatcher when no such window is open and at least two days
 * have passed since LastCheckTime. The promoWindowOpened flag is shared by the timer tick, the
 * window-showing code and CloseRequested, which both the window's close callback and its
 * navigation handler invoke.
 */
#region Imports

using System;
using System.Timers;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Calmedor.Localization;
using ComLib;
using BviV9h8GAOWdrQy2fJ;
using cPP28Oo9hrM5FqjNKhk;
using DUD0vJ1d4gmAvtALKpZ;
using eP5dsgs00R51B6C5WSl;
using h3WV58eoeA05bsJkrF;
using i7HOIcsqiKOrxANuN5s;
using IpAddressInfo;
using Resources;
using Scr14Y91mT5IDvON8gI;
using yAf7QGsx790V5DwNTKb;
#endregion

namespace VpnTray
{
    internal partial class TrayController : ITrayComponent
    {
        readonly ITrayIcon notificationsTrayIcon;
        /// <summary>
        /// Created at most once, on the first qualifying connect; AutoReset keeps it ticking every
        /// 300000 ms, five minutes.
        /// </summary>
        Timer promoOpenedTimer;
        /// <summary>
        /// True from a successful balloon show until CloseRequested; while set, timer ticks do
        /// nothing.
        /// </summary>
        bool promoWindowOpened = false;

        public void StartMonitoring()
        {
            if (Context.AppSettings.Settings.ShowNotifications
                && (Context.AppSettings.Settings.AppFilterRules.IsEnabled || Context.AppSettings.Settings.AppFilterRules.LimitAppsToVpn))
            {
                notificationsTrayIcon.ShowTrayIconMessage(ResourceNames.Notification_FirewallActive.ToString(), "", null, 250);
            }
            Context.IPFetcher.CurrentIpFetched += IpFetched;
            Context.ConnectManager.ConnectionStateChanged += OnConnectionStateChanged;
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the window is built through the dispatcher
        /// rather than here.
        /// </summary>
        void OnPromoTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (promoWindowOpened)
                return;

            // Example: a LastCheckTime 1.5 days ago gives TotalDays 1.5 < 2, so the tick is
            // skipped; at 2.0 days or more it proceeds.
            if (DateTime.Now.Subtract(Context.AppSettings.Settings.LastCheckTime).TotalDays < 2)
                return;

            if (Context.GetAccountInfo().Type != AccountType.Connected)
                return;

            DispatcherProvider.Current.BeginInvoke(new Action(ShowWhatsNewWindow));
        }

        private void IpFetched(object sender, IpAddressEventArgs e)
        {
            if (!Context.AppSettings.Settings.ShowNotifications)
                return;

            if (Context.ConnectManager.GetConnectionState() != ConnectionState.Connected)
                return;

            // A fetched address equal to this resource string produces no balloon.
            if (e.IPAddress == ResourceLookup.GetString(19020))
                return;

            // Format argument 0 receives the VPN address and argument 1 the fetched address.
            string message = string.Format(ResourceNames.Notification_Connected.ToString(), Context.ConnectManager.GetVpnIpAddress(), e.IPAddress);
            notificationsTrayIcon.ShowTrayIconMessage(message, "", null, 250);
        }

        private void OnConnectionStateChanged(object sender, ConnectionChangedEventArgs e)
        {
            if (e.GetState() == ConnectionState.Connected && Context.GetAccountInfo().Type == AccountType.Connected)
            {
                // Keeps reconnects from stacking extra timers and duplicate Elapsed subscriptions.
                if (promoOpenedTimer != null)
                    return;

                Timer timer = new Timer(300000d);
                timer.AutoReset = true;
                promoOpenedTimer = timer;
                promoOpenedTimer.Elapsed += OnPromoTimerElapsed;
                promoOpenedTimer.Start();
            }

            if (!Context.AppSettings.Settings.ShowNotifications)
                return;

            // Only Disconnected maps to a message; connected notices come from IpFetched once the
            // address is known.
            ResourceName notificationKey = null;
            if (e.GetState() == ConnectionState.Disconnected)
                notificationKey = ResourceNames.Notification_Disconnected;

            if (notificationKey == null)
                return;

            notificationsTrayIcon.ShowTrayIconMessage(notificationKey.ToString(), "", null, 250);
        }

        private void ShowWhatsNewWindow()
        {
            try
            {
                SettingsWindowContext webPage = new SettingsWindowContext();
                webPage.Owner = this;
                webPage.CloseAction = CloseRequested;

                SettingsWindow window = new SettingsWindow()
                {
                    Width = 308d,
                    Height = 342d,
                    Title = ResourceLookup.GetString(17250)
                };
                window.SetCloseCallback(webPage.CloseAction);
                window.AddLoadCompletedHandler(new LoadCompletedEventHandler(webPage.OnNavigated));

                // A content load failure is swallowed so the balloon is skipped, yet LastCheckTime
                // is still stamped below, which postpones the next attempt by two days.
                bool loadFailed = false;
                try
                {
                    window.SetContent(ResourceLookup.GetString(34230));
                }
                catch (Exception)
                {
                    loadFailed = true;
                }

                if (!loadFailed)
                {
                    notificationsTrayIcon.ShowCustomBalloon(window, PopupAnimation.Slide, null, false);
                    promoWindowOpened = true;
                }

                Context.AppSettings.Settings.LastCheckTime = DateTime.Now;
                Context.AppSettings.Save();
            }
            catch (Exception ex)
            {
                GetLogger().Error(ResourceLookup.GetString(34328), ex);
            }
        }

        private void CloseRequested()
        {
            // Clearing the flag lets a later timer tick show the window again.
            notificationsTrayIcon.CloseBalloon();
            promoWindowOpened = false;
        }

        /// <summary>
        /// Links the window back to its controller: Owner supplies the account id and CloseAction
        /// closes the balloon.
        /// </summary>
        private sealed class SettingsWindowContext
        {
            public Action CloseAction;
            public TrayController Owner;

            internal void OnNavigated(object sender, NavigationEventArgs e)
            {
                if (e.Uri == null)
                    return;

                // Only a navigation whose URI ends with this resource suffix triggers the browser
                // hand-off; other pages stay in the balloon.
                if (!e.Uri.ToString().EndsWith(ResourceLookup.GetString(45438)))
                    return;

                // The query is the resource prefix with the account id appended, attached to the
                // resource base URI; the balloon then closes through CloseAction.
                BrowserHelper.OpenInBrowser(UriHelper.CreateQueryUri(
                    new Uri(ResourceLookup.GetString(45444)),
                    ResourceLookup.GetString(16996) + Owner.Context.GetAccountInfo().AccountId));
                CloseAction();
            }
        }
    }
}
