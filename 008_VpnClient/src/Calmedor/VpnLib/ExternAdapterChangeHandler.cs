using System;
using System.Threading.Tasks;
using AdapterRouting;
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
    /// The changes come from the adapter router, which looks the adapter up again on every network change.
    /// </summary>
    public class ExternAdapterChangeHandler
    {
        private readonly AdapterRouter router;

        internal ExternAdapterChangeHandler(Settings.Configuration configuration)
        {
            router = new AdapterRouter(configuration);
            router.ExternAdapterChanged += (sender, change) => OnExternAdapterChanged(change);
            // On a thread of its own: the lookup waits on name resolution and on the other routers.
            Task.Factory.StartNew(() => router.InitAdapters(null, "start"), TaskCreationOptions.LongRunning);
        }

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
