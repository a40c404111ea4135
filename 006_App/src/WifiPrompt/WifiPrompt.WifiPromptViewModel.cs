/*
 * Supplies the title, colours, size and a remember-my-choice flag for a network prompt window,
 * picking a Wi-Fi or Ethernet title by whether WifiInfo is present. PromptContext holds the
 * auto-connect host, the network context and this view model; each of its handlers closes the
 * dialog and passes the context and the current RememberMyChoice to one of two AutoConnectManager
 * methods.
 */
namespace WifiPrompt
{
    using AutoConnectHost;
    using Calmedor.ComLib;
    using Calmedor.Common.GUI;
    using Calmedor.Localization;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using ViewModelBase;
    using WifiPromptHost;

    internal class WifiPromptViewModel : PromptBase
    {
        private readonly WifiInfo wifiInfo;
        private readonly Brush titleBackground;
        private readonly Brush titleForeground;
        private readonly int windowHeight;
        private readonly int windowWidth;
        private bool rememberMyChoice;
        private readonly ICommand commandIgnore;
        private readonly ICommand commandEnableVpn;

        public override string Title
        {
            get
            {
                // Design mode counts as having Wi-Fi info, so the designer shows the Wi-Fi title;
                // at run time a null WifiInfo selects the Ethernet title.
                if (this.HasWifiInfo)
                {
                    return ResourceNames.NewWifi.ToString();
                }
                return ResourceNames.AutoConnect_EthernetNetwork.ToString();
            }
        }

        public WifiInfo WifiInfo =>
            this.wifiInfo;

        public override Brush TitleBackground =>
            this.titleBackground;

        public override Brush TitleForeground =>
            this.titleForeground;

        public override int WindowHeight =>
            this.windowHeight;

        public override int WindowWidth =>
            this.windowWidth;

        public bool HasWifiInfo
        {
            get
            {
                if (DesignModeDetector.IsDesignMode)
                {
                    return true;
                }
                return (this.WifiInfo != null);
            }
        }

        public bool RememberMyChoice
        {
            get
            {
                return this.rememberMyChoice;
            }
            set
            {
                this.rememberMyChoice = value;
            }
        }

        public ICommand CommandIgnore =>
            this.commandIgnore;

        public ICommand CommandEnableVpn =>
            this.commandEnableVpn;

        private sealed class PromptContext
        {
            public AppContext autoConnectHost;
            public WifiContext wifiContext;
            public WifiPromptViewModel viewModel;

            /// <summary>
            /// The command parameter must be the dialog Window or the cast throws; setting
            /// DialogResult closes a window shown with ShowDialog before the manager call runs.
            /// </summary>
            internal void OnConfirm(object o)
            {
                Window window = (Window) o;
                window.DialogResult = true;
                this.autoConnectHost.AutoConnectManager.nj5VQHfIBU(this.wifiContext, this.viewModel.RememberMyChoice);
            }

            /// <summary>
            /// Also sets DialogResult true, so the caller cannot tell ignore from confirm by the
            /// result; only the manager method called differs.
            /// </summary>
            internal void OnIgnore(object o)
            {
                ((Window) o).DialogResult = true;
                this.autoConnectHost.AutoConnectManager.o1aVOfBHHt(this.wifiContext, this.viewModel.RememberMyChoice);
            }
        }
    }
}
