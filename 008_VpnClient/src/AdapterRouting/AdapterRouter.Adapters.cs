namespace AdapterRouting
{
    using System;
    using Calmedor.Common;
    using Calmedor.ComLib;
    using NetworkAdapters;

    /// <summary>
    /// The piece of the router that keeps the configuration's public extern adapter: the adapter the machine
    /// reaches a host through, looked up again on every network change.
    /// </summary>
    internal partial class AdapterRouter
    {
        static AdapterRouter()
        {
            sLock = new object();
        }

        /// <summary>Raised when the adapter that reaches the host is another adapter than before.</summary>
        internal event EventHandler<NetworkChangeInfo> ExternAdapterChanged;

        /// <summary>
        /// Looks up the adapter that reaches the destination (null: the API host) and makes it the public
        /// extern adapter. A failed lookup keeps the adapter found before.
        /// </summary>
        internal void InitAdapters(string destinationHost, string reason)
        {
            NetworkAdapter adapter;
            NetworkAdapter previous;
            lock (sLock)
            {
                this.lastCheckedDateTime = DateTime.UtcNow.Ticks;
                try
                {
                    adapter = this.GetAdapterForTarget(destinationHost ?? global::Configuration.GlobalConfig.Get("calmedor.hostname"));
                }
                catch (Exception ex)
                {
                    this.logger.Debug("No adapter found (" + reason + "): " + ex.Message);
                    return;
                }

                previous = this.currentAdapter as NetworkAdapter;
                this.currentAdapter = adapter;
                this.configuration.PublicExternAdapter = adapter;
            }

            // The first adapter found is no change.
            if (previous == null || previous.AdapterGuid() == adapter.AdapterGuid())
            {
                return;
            }

            this.logger.Info("Extern adapter changed (" + reason + "): " + previous.Name + " -> " + adapter.Name);
            this.ExternAdapterChanged?.Invoke(this, new NetworkChangeInfo
            {
                NetworkInterfaceType = adapter.InterfaceKind(),
                WifiInfo = Try.Catch(adapter.GetWifiInfo, null)
            });
        }
    }
}
