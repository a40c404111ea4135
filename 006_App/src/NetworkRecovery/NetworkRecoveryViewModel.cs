/*
 * Exposes two UI commands that both call the same method on the connect manager given to the
 * constructor, differing only in its flag: true for reconnecting the VPN, false for re-enabling
 * the internet. Both commands are built once in the constructor and never replaced.
 */
using System;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using dxDmbY36PVte4NqLwPa;
using iVhqvx3ZXUqvaJmJYN9;
using U0nbl2scMer200c4yom;

namespace NetworkRecovery
{
    class NetworkRecoveryViewModel : ViewModelBase
    {
        public NetworkRecoveryViewModel(IConnectManager e)
        {
            // Rejecting null here lets the command lambdas below capture the manager without
            // checking it again when they run.
            if (e == null)
            {
                throw new ArgumentNullException(Resources.ResourceLookup.SFXNwNpRqI(16256));
            }

            commandReconnectVpn = new RelayCommand(o => { e.ToutXNP7Bc(true); }, null);
            commandReenableInternet = new RelayCommand(o => { e.ToutXNP7Bc(false); }, null);
        }

        public ICommand CommandReconnectVpn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return commandReconnectVpn; }
        }

        public ICommand CommandReenableInternet
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return commandReenableInternet; }
        }
		/// <summary>
		/// Assigned only in the constructor, so the getter always returns the same command
		/// instance.
		/// </summary>
		private readonly ICommand commandReconnectVpn;

		private readonly ICommand commandReenableInternet;
    }
}
