using System.Windows;
using System.Windows.Input;

namespace VpnCommands
{
    using App.Localization;
    using App.VpnClient;
    using Reconnect;

    /// <summary>
    /// Exposes reconnect and firewall commands for binding; both fields are readonly and set
    /// nowhere in this class.
    /// </summary>
    internal class VpnCommandViewModel : ObservableViewModel, IConnectionRecovery
    {
        private readonly ICommand reconnectVpnCommand;
        private readonly ICommand reenableInternetCommand;

        public ICommand CommandReconnectVpn
        {
            get
            {
                return reconnectVpnCommand;
            }
        }

        public ICommand CommandReenableInternet
        {
            get
            {
                return reenableInternetCommand;
            }
        }

        /// <summary>
        /// Both handlers call the same client, so enable and disable differ only in the flag
        /// passed.
        /// </summary>
        private sealed class InternetCommandHandler
        {
            public IVpnClient availability;

            internal void EnableCommand(object parameter)
            {
                // True turns the blocking firewall on; the command parameter is ignored.
                availability.SetFirewallEnabled(true);
            }

            internal void DisableCommand(object parameter)
            {
                availability.SetFirewallEnabled(false);
            }
        }
    }
}
