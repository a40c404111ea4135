/*
 * Watches WMI events for one adapter, which the constructor requires to be non-null, and raises
 * Changed whenever an arriving event reports a status other than 2. Events that cannot be read are
 * logged and dropped instead of raised. Teardown runs through Dispose, which hands off to
 * UnsubscribeFromAdapterStatus, while ReleaseWatcher detaches, stops and disposes the shared
 * watcher.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;

using Calmedor.Common;
using Calmedor.Common.Logging;

namespace WmiEventMonitoring
{
    internal partial class WmiEventMonitor : IDisposable
    {
        static readonly ILogger Logger = LogManager.getInstance();

        public event EventHandler Changed;

        private ManagementEventWatcher watcher;

        private object subscription;

        private readonly object adapter;

        private readonly object syncRoot;

        private void OnEventArrived(object sender, EventArrivedEventArgs e)
        {
            ushort status;
            try
            {
                // The status sits in a property of an object embedded in the event; a missing
                // value or a failed conversion falls into the catch.
                status = System.Convert.ToUInt16(((ManagementBaseObject) e.NewEvent.Properties[ResourceStrings.StringResolver.GetString(10254)].Value)[ResourceStrings.StringResolver.GetString(10286)]);
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSentry(ResourceStrings.StringResolver.GetString(10328), ex, null, null);
                return;
            }

            if (status != 2)
            {
                // Copying the delegate before the null check keeps a concurrent unsubscribe from
                // clearing it between the check and the call.
                var handler = Changed;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private void ReleaseWatcher()
        {
            watcher.EventArrived -= new EventArrivedEventHandler(OnEventArrived);
            watcher.Stop();
            watcher.Dispose();
        }

        public WmiEventMonitor(DeviceModel.AdapterEntry adapter)
        {
            syncRoot = new object();
            if (adapter == null)
            {
                throw new ArgumentNullException(ResourceStrings.StringResolver.GetString(9734));
            }
            this.adapter = adapter;
        }

        public void Dispose()
        {
            UnsubscribeFromAdapterStatus();
        }
    }
}
