/*
 * Shows a modal prompt when the network changes, giving bindings a localized title, the host's
 * default title colours and size, a remember-choice flag and two commands. Each command closes the
 * window passed to it. It then hands the triggering event and the flag to the client's
 * auto-connect manager. Ignore calls SetServerFavorite and Enable VPN calls SetServerHidden.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Calmedor.Common.GUI;
using Calmedor.ComLib;
using Calmedor.Localization;
using DialogWindows;
using App.Navigation.Context;
using App.Servers.Events;
using App.Commands;

namespace WifiConnectUi
{
    internal class WifiConnectDialog : DialogWindowBase
    {
        private readonly WifiInfo wifiInfo;
        private readonly Brush titleBackground;
        private readonly Brush titleForeground;
        private readonly int windowHeight;
        private readonly int windowWidth;
        /// <summary>
        /// Starts true. Both commands read it through the property when they run, so a change made
        /// through a binding before a button is clicked is what the manager receives.
        /// </summary>
        private bool rememberMyChoice;
        private readonly ICommand commandIgnore;
        private readonly ICommand commandEnableVpn;

        public WifiConnectDialog(IClientServices managerOwner, WifiChangedEventArgs selectedWifi)
            : base(managerOwner)
        {
            wifiInfo = selectedWifi.WifiInfo;
            // The title bar and the size are the dialog host's defaults.
            titleBackground = base.TitleBackground;
            titleForeground = base.TitleForeground;
            windowHeight = base.WindowHeight;
            windowWidth = base.WindowWidth;
            rememberMyChoice = true;
            // The command parameter must be the dialog's own Window because it is cast directly.
            // Setting DialogResult to true ends a ShowDialog call with a true result.
            commandIgnore = new RelayCommand(o =>
                {
                    ((Window)o).DialogResult = true;

                    managerOwner.AutoConnectManager.SetServerFavorite(selectedWifi, RememberMyChoice);
                });
            commandEnableVpn = new RelayCommand(o =>
                {
                    ((Window)o).DialogResult = true;

                    managerOwner.AutoConnectManager.SetServerHidden(selectedWifi, RememberMyChoice);
                });
        }

        public override string Title
        {
            get
            {
                // A null WifiInfo is taken as a wired connection, so the Ethernet title is shown
                // instead of the new Wi-Fi one.
                if (!HasWifiInfo)
                    return ResourceNames.AutoConnect_EthernetNetwork.ToString();
                else
                    return ResourceNames.NewWifi.ToString();
            }
        }

        public WifiInfo WifiInfo
        {
            get
            {
                return wifiInfo;
            }
        }

        public override Brush TitleBackground
        {
            get
            {
                return titleBackground;
            }
        }

        public override Brush TitleForeground
        {
            get
            {
                return titleForeground;
            }
        }

        public override int WindowHeight
        {
            get
            {
                return windowHeight;
            }
        }

        public override int WindowWidth
        {
            get
            {
                return windowWidth;
            }
        }

        public bool HasWifiInfo
        {
            get
            {
                // Design mode counts as having Wi-Fi info, so a designer preview shows the Wi-Fi
                // title even though WifiInfo is null there.
                return DesignModeDetector.IsDesignMode || WifiInfo != null;
            }
        }

        public bool RememberMyChoice
        {
            get
            {
                return rememberMyChoice;
            }
            set
            {
                rememberMyChoice = value;
            }
        }

        public ICommand CommandIgnore
        {
            get { return commandIgnore; }
        }

        public ICommand CommandEnableVpn
        {
            get
            {
                return commandEnableVpn;
            }
        }
    }
}
