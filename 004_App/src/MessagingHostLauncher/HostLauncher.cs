/*
 * Keeps a MessagingHost process running from the launcher's own directory and holds a named-pipe
 * WCF channel to it. GetChannel calls Connect only when no channel is stored. Connect clears
 * _channel, then looks for a host process started from the same directory. If none is found, it
 * starts one with "enableFileLog" and waits before opening a fresh channel. Connect is subscribed
 * to that channel's Faulted event, so a fault rebuilds the connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Configuration;
using Channels;
using Calmedor.Common;
using Calmedor.MessagingHost.Contracts;

namespace MessagingHostLauncher
{
    /// <summary>
    /// Class used to correctly start a MessagingHost IPC service. This class will track process lifetime and restart the MessagingHost process as needed.
    /// </summary>
    internal class HostLauncher
    {
        private readonly string _executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private object _channel;

        public ServiceChannel GetChannel()
        {
            if (_channel == null)
                Connect(null, null);
            // Returns null when Connect could not open the channel, because Connect cleared
            // _channel first.
            return (ServiceChannel) _channel;
        }

        private void SetChannel(ServiceChannel channel)
        {
            _channel = channel;
        }


        public void Connect(object sender = null, EventArgs e = null)
        {
            _channel = null;

            var hostRunning = false;

            // GetProcessesByName expects no extension, so a configured "Host.exe" is searched as
            // "Host".
            var processes = Process.GetProcessesByName(Configuration.GlobalConfig.Get("MessagingHostExecutablePath").Replace(".exe", ""));

            for (var index = 0; index < processes.Length; index++)
            {
                var process = processes[index];
                try
                {
                    // A process whose module path cannot be read throws and is skipped by the
                    // empty catch.
                    if (string.Equals(Path.GetDirectoryName(process.GetMainModuleFileName(1024)), this._executableDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        hostRunning = true;
                        break;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }


            if (!hostRunning)
            {
                Process.Start(Path.Combine(this._executableDirectory, GlobalConfig.Get("MessagingHostExecutablePath")), "enableFileLog");
                // The fixed two-second pause gives the new host time before the pipe is opened.
                Thread.Sleep(2000);
            }

            // When Connect runs as a Faulted handler, sender is the old channel. It is
            // unsubscribed first so it cannot trigger Connect again, and then it is closed.
            if (sender is ICommunicationObject faultedChannel)
            {
                faultedChannel.Faulted -= this.Connect;
                faultedChannel.SafeClose();
            }

            var service = new ChannelFactory<IMessagingHostService>(new NetNamedPipeBinding(),
                string.Concat(GlobalConfig.Get("MessagingHost"), "/MessagingHostBusId")).CreateChannel();

            // On failure _channel stays null, so the next GetChannel call retries the whole
            // connect.
            if (!CommunicationObjectExtensions.TryOpen((ICommunicationObject) service))
                return;

            ((ICommunicationObject) service).Faulted += this.Connect;
            SetChannel(new ServiceChannel(service));
        }
    }
}
