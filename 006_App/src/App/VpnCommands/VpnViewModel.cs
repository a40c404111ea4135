/*
 * Wraps a connection manager in two commands that both call its ReconnectVpn and differ only in
 * the flag passed: true to reconnect the VPN, false to re-enable internet.
 */
namespace App.VpnCommands
{
    using System;
    using System.Windows.Input;
    using c6U7j66xuk5D4DG8vaV;
    using jGey2Y5yoS8NpPuW6HP;
    using QRE31v6YV61vZTlytPH;
    using rBHjPEfqmw4RtHPr9aR;

    internal class VpnViewModel : VpnViewModelBase, IConnectionCommands
    {
        public VpnViewModel(IConnectionManager viewModel)
        {
            // Checked up front so a null manager fails at construction rather than later, when a
            // command runs.
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            this.CommandReconnectVpn = new RelayCommand(delegate
            {
                viewModel.ReconnectVpn(true);
            }, null);
            
            this.CommandReenableInternet = new RelayCommand(delegate
            {
                viewModel.ReconnectVpn(false);
            }, null);
        }

        public ICommand CommandReconnectVpn { get; private set; }

        public ICommand CommandReenableInternet { get; private set; }
    }
}
