/*
 * Exposes network maintenance operations to remote clients as a WCF service implementing INetwork.
 * Each operation forwards its arguments to the matching static call on
 * vpnlib.Network.NetworkHelper and does no work of its own. When a call throws, the exception is
 * logged through the shared static Logger first and then rethrown as a FaultException. The client
 * therefore receives only the exception's message, while the full exception is recorded on the
 * service side.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.ServiceModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Xml.Serialization;
using Calmedor.Common;
using Calmedor.Common.Protocol;
using ComLib;

#pragma warning disable 105, 612, 618

namespace NetworkManagement
{
    /// <summary>
    /// Single instance mode means one NetworkService object serves every client call.
    /// IncludeExceptionDetailInFaults also sends exception details back to callers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        IncludeExceptionDetailInFaults = true)]
    sealed class NetworkService : INetwork
    {
        private static readonly Logger Logger = new Logger(typeof(NetworkService).Name);
        void INetwork.EnableNetwork()
        {
            try
            {
                vpnlib.Network.NetworkHelper.EnableInternet();
            }
            catch (Exception e)
            {
                Logger.Exception(e, "NetworkFailed[ Switch Off/On ]", true);
                // A plain FaultException carries just e.Message to the client. The original
                // exception type and stack trace remain only in the log written above.
                throw new FaultException(e.Message);
            }
        }

        void INetwork.ResetIpSettings()
        {
            try
            {
                vpnlib.Network.NetworkHelper.ResetIpSettings();
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Failed to reset Ip settings", true);
                throw new FaultException(e.Message);
            }
        }

        void INetwork.AddHostsEntry(string address, string hostname)
        {
            try
            {
                vpnlib.Network.NetworkHelper.AddHostsEntry(address, hostname);
            }
            catch (Exception e)
            {
                // This call and the one in DeleteHostsEntry pass false where the other operations
                // pass true.
                Logger.Exception(e, "Failed to add entry to host file", false);
                throw new FaultException(e.Message);
            }
        }

        void INetwork.DeleteHostsEntry(string hostname)
        {
            try
            {
                vpnlib.Network.NetworkHelper.DeleteHostsEntry(hostname);
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Failed to delete entry from host file", false);
                throw new FaultException(e.Message);
            }
        }
        void INetwork.FlushArpCache()
        {
            try
            {
                vpnlib.Network.NetworkHelper.FlushArpCache();
            }           
            catch (Exception e)
            {
                Logger.Exception(e, "FlushArpCache call failed", true);
                throw new FaultException(e.Message);
            }
        }

        string INetwork.GetMacAddress()
        {
            try
            {
                // The helper's MAC address string is returned to the client unchanged.
                return vpnlib.Network.NetworkHelper.GetMACAddress();
            }
            catch (Exception e)
            {
                Logger.Exception(e, "GetMacAddress call failed", true);
                throw new FaultException(e.Message);
            }
        }
    }
}
