using System;
using Calmedor.Common.Logging;
using Calmedor.VpnLib.NetFilter;
using FirewallStatus;
using nfapinet;

namespace Calmedor.VpnLib
{
    /// <summary>
    /// The kill switch's session with the NetFilter driver: each rule it is given goes to the driver, tagged in
    /// the log with what it is for. A rule the driver refuses throws; a refused deletion (no session) is only logged.
    /// </summary>
    internal class FirewallClient
    {
        private static readonly ILogger logger = LoggerFactory.Get(nameof(FirewallClient));

        /// <summary>Opens the driver session; events of the filtered flows go to the handler.</summary>
        internal static NfStatus Start(string driverName, NF_EventHandler handler)
        {
            return (NfStatus)NFAPI.nf_init(driverName, handler);
        }

        internal static NfStatus RegisterDriver(string driverName)
        {
            return (NfStatus)NFAPI.nf_registerDriver(driverName);
        }

        internal static NfStatus UnregisterDriver(string driverName)
        {
            return (NfStatus)NFAPI.nf_unRegisterDriver(driverName);
        }

        public void AddRule(NetFilter.NF_RULE rule, int toHead, string purpose)
        {
            Check(NFAPI.nf_addRule(rule, toHead), purpose);
        }

        public void AddBindingRule(NF_BINDING_RULE rule, int toHead, string purpose)
        {
            Check(NFAPI.nf_addBindingRule(rule, toHead), purpose);
        }

        /// <summary>Deletes every filtering rule; with log, the deletion is written to the log.</summary>
        public void DeleteRules(bool log, string purpose)
        {
            if (log)
                logger.Debug("Deleting rules: " + purpose);
            Log(NFAPI.nf_deleteRules(), purpose);
        }

        public void DeleteBindingRules(bool log, string purpose)
        {
            if (log)
                logger.Debug("Deleting binding rules: " + purpose);
            Log(NFAPI.nf_deleteBindingRules(), purpose);
        }

        /// <summary>Ends the driver session; with deleteRules, its rules are deleted first.</summary>
        public void Stop(bool deleteRules)
        {
            if (deleteRules)
            {
                NFAPI.nf_deleteRules();
                NFAPI.nf_deleteBindingRules();
            }
            NFAPI.nf_free();
        }

        private static void Log(NF_STATUS status, string purpose)
        {
            if (status != NF_STATUS.NF_STATUS_SUCCESS)
                logger.Debug("NetFilter driver: '" + purpose + "': " + status);
        }

        private static void Check(NF_STATUS status, string purpose)
        {
            if (status != NF_STATUS.NF_STATUS_SUCCESS)
                throw new InvalidOperationException("NetFilter driver refused '" + purpose + "': " + status);
        }
    }
}
