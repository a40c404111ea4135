/*
 * Forwards each IConfiguration call to the wrapped channel, running every call through
 * ServiceMethod.Run, and inherits connection state handling from ConnectionStateInfo.
 */
using System;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Rpc;

namespace ServiceConfigurationBridge
{
    internal class ConfigurationProxy : ConnectionStateInfo, IConfiguration
    {
        private readonly IConfiguration _channel;

        internal ConfigurationProxy(IConfiguration channel)
        {
            // A null channel is rejected here, so the forwarding methods below never need their
            // own null check.
            _channel = channel ?? throw new ArgumentNullException("channel");
        }

        public void SetAppDataFolder(string folder)
        {
            ServiceMethod.Run(() => _channel.SetAppDataFolder(folder));
        }

        public string GetMachineId()
        {
            // The lambda captures this local and assigns it; if the lambda never runs to that
            // assignment, the method returns null.
            string machineId = null;

            ServiceMethod.Run(() => machineId = _channel.GetMachineId());

            return machineId;
        }

        public void SetTrafficMonitorParams(TrafficMonitorParams parameters)
        {
            ServiceMethod.Run(() => _channel.SetTrafficMonitorParams(parameters));
        }

        public void SetAllowSleepWhenRasManActive(bool allow)
        {
            ServiceMethod.Run(() => _channel.SetAllowSleepWhenRasManActive(allow));
        }

        public void SetServiceSettings(ServiceSettings settings)
        {
            ServiceMethod.Run(() => _channel.SetServiceSettings(settings));
        }
    }
}
