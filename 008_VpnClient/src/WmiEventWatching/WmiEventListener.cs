/*
 * Turns WMI event notifications about a network adapter into a plain Arrived event. A
 * ManagementEventWatcher feeds OnEventArrived, which reads the changed instance's connection
 * status, logs and drops unreadable events, skips status 2, and raises Arrived otherwise.
 * ReleaseWatcher detaches, stops and disposes that watcher, while Dispose hands teardown to
 * Unsubscribe.
 */
using System;
using System.Management;
using Calmedor.Common;
using Monitoring;

namespace WmiEventWatching
{
    partial class WmiEventListener : IDisposable
    {
        static readonly Logger Log;
        ManagementEventWatcher watcher;
        object instance;
        readonly NetworkAdapter adapter;
        readonly object syncRoot = new object();

        public event EventHandler Arrived;

        static WmiEventListener()
        {
            Log = new Logger("usbm", "");
        }

        public WmiEventListener(NetworkAdapter adapter)
        {
            if (null == adapter)
                throw new ArgumentNullException("veth");
            this.adapter = adapter;
            Log.Debug("Created watcher for {0}", adapter.Name);
        }

        public void Dispose()
        {
            Unsubscribe();
        }

        private void OnEventArrived(object sender, EventArrivedEventArgs e)
        {
            ushort type;
            try
            {
                // The event's TargetInstance property is the changed adapter; its
                // NetConnectionStatus is read, so a missing property or out-of-range value throws
                // and is logged instead of escaping the watcher thread.
                type = Convert.ToUInt16(((ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value)["NetConnectionStatus"]);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception", true);
                return;
            }

            // Status 2 (connected) is dropped without notifying subscribers.
            if (2 == type)
                return;

            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null invocation.
            EventHandler handler = Arrived;
            if (null != handler)
                handler(this, EventArgs.Empty);
        }

        private void ReleaseWatcher()
        {
            // A new delegate for the same method compares equal, so this removes the handler that
            // was attached.
            watcher.EventArrived -= new EventArrivedEventHandler(OnEventArrived);
            watcher.Stop();
            watcher.Dispose();
        }

        private sealed class InterfaceFilter
        {
            public uint interfaceIndex;

            internal bool MatchesInterfaceIndex(ManagementObject managementObject)
            {
                try
                {
                    // Any read or conversion failure counts as no match, so the filter never
                    // throws.
                    return Convert.ToUInt32(managementObject["index"]) == interfaceIndex;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
