/*
 * Builds two relay commands over one handler that shares the injected IVpnClient. The reconnect
 * command enables the firewall, and the re-enable-internet command disables it. Neither command
 * uses its parameter.
 */
using System.Windows;
using System.Windows.Input;

namespace VpnCommands
{
    using App.Localization;
    using App.VpnClient;
    using Reconnect;

    /// <summary>
    /// Exposes reconnect and firewall commands for binding: reconnecting turns the blocking
    /// firewall back on and reconnects, re-enabling the internet turns it off.
    /// </summary>
    internal class VpnCommandViewModel : ObservableViewModel, IConnectionRecovery
    {
        private readonly ICommand reconnectVpnCommand;
        private readonly ICommand reenableInternetCommand;

        public VpnCommandViewModel(IVpnClient availability)
        {
            // One handler backs both commands, so both act on the same client. The object
            // initializer assigns the client before either command can run.
            var handler = new InternetCommandHandler { availability = availability };
            reconnectVpnCommand = new App.Commands.RelayCommand(handler.EnableCommand);
            reenableInternetCommand = new App.Commands.RelayCommand(handler.DisableCommand);
        }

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
        /// Its methods are passed to RelayCommand as method groups, so each one takes the command
        /// parameter object even though neither uses it.
        /// </summary>
        private sealed class InternetCommandHandler
        {
            public IVpnClient availability;

            internal void EnableCommand(object parameter)
            {
                availability.SetFirewallEnabled(true);
            }

            internal void DisableCommand(object parameter)
            {
                availability.SetFirewallEnabled(false);
            }
        }
    }
}
