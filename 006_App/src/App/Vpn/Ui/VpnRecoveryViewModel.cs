/*
 * Defines a view model with two recovery commands and a nested context whose handlers forward to a
 * shared ConnectManager, calling RecoverConnection with true or false.
 */
using System.Windows.Input;

namespace App.Vpn.Ui
{ 
    class VpnRecoveryViewModel : IVpnRecoveryCommands, IViewModelHost
    {
        public ICommand CommandReconnectVpn { get; }
        public ICommand CommandReenableInternet { get; }

        private sealed class CommandContext
        {
            public ConnectManager connection;

            /// <summary>
            /// The command parameter is ignored, so the two handlers differ only in the flag they
            /// pass to RecoverConnection.
            /// </summary>
            internal void EnableCommand(object parameter)
            {
                connection.RecoverConnection(true);
            }

            internal void DisableCommand(object parameter)
            {
                connection.RecoverConnection(false);
            }
        }
    }
}
