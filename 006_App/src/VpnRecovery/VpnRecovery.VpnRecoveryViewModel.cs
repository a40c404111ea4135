/*
 * Exposes two WPF commands for VPN recovery, each bound through RelayCommand to a method on a
 * private holder of the VpnConnection. Reconnecting passes true to ISgTrp0RS8, re-enabling the
 * internet passes false, and both ignore the command parameter.
 */
namespace VpnRecovery
{
    using DelegateCommands;
    using System;
    using System.Windows.Input;
    using IVpnRecovery;
    using RecoveryViewModelBase;
    using VpnService;

    internal class VpnRecoveryViewModel : IRecoveryState, ICommandProvider
    {
        private readonly ICommand commandReconnectVpn;
        private readonly ICommand commandReenableInternet;

        public VpnRecoveryViewModel(VpnConnection vpnConnection)
        {
            RecoveryActions actions = new RecoveryActions();
            actions.vpnController = vpnConnection;
            // A null connection fails construction, so neither command can later run against a
            // missing controller.
            if (actions.vpnController == null)
            {
                throw new ArgumentNullException("Parent parameter cannot be null");
            }
            this.commandReconnectVpn = new RelayCommand(new Action<object>(actions.ReconnectVpn), null);
            this.commandReenableInternet = new RelayCommand(new Action<object>(actions.ReenableInternet), null);
        }

        public ICommand CommandReconnectVpn =>
            this.commandReconnectVpn;

        public ICommand CommandReenableInternet =>
            this.commandReenableInternet;

        /// <summary>
        /// Holds the connection so both command delegates share one instance, created once per view
        /// model.
        /// </summary>
        private sealed class RecoveryActions
        {
            public VpnConnection vpnController;

            internal void ReconnectVpn(object o)
            {
                this.vpnController.ISgTrp0RS8(true);
            }

            internal void ReenableInternet(object e)
            {
                this.vpnController.ISgTrp0RS8(false);
            }
        }
    }
}
