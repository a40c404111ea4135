using System;
using Calmedor.ComLib;

namespace Calmedor.VpnLib
{
    public class ExternAdapterChangeEventArgs : EventArgs
    {
        public ExternAdapterChangeEventArgs(NetworkChangeInfo networkChangeInfo)
        {
            NetworkChangeInfo = networkChangeInfo;
        }

        public NetworkChangeInfo NetworkChangeInfo { get; }

        /// <summary>Set by whoever passed the change on to a client.</summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Passes a change of the machine's outside network adapter to the connected clients; a change that no
    /// client took stays as LastChange, and ExternAdapterChangeNotHandled tells the service to start one.
    /// </summary>
    public class ExternAdapterChangeHandler
    {
        public ExternAdapterChangeEventArgs LastChange { get; private set; }

        public event EventHandler<ExternAdapterChangeEventArgs> ExternAdapterChanged;

        public event EventHandler ExternAdapterChangeNotHandled;

        public void OnExternAdapterChanged(NetworkChangeInfo change)
        {
            var args = new ExternAdapterChangeEventArgs(change);
            LastChange = args;
            ExternAdapterChanged?.Invoke(this, args);
            if (!args.Handled)
                ExternAdapterChangeNotHandled?.Invoke(this, EventArgs.Empty);
        }
    }
}
