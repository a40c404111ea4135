using System;
using System.ServiceModel;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.VpnLib;
using Lifecycle;

namespace LoggingService
{
    /// <summary>
    /// One instance per client session, and calls may run concurrently, so members must tolerate
    /// parallel calls on the same session.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = true)]
    class LogRelay : DisposableService, ILog
    {
        private readonly ILogCallback proxy;
        private readonly LoggerWorker worker;

        /// <summary>
        /// Relays to the log worker of the calling user, which SetAppDataFolder or the service's start made.
        /// </summary>
        public LogRelay()
            : base(nameof(LogRelay))
        {
            proxy = OperationContext.Current.GetCallbackChannel<ILogCallback>();
            worker = LoggerWorkers.Get();
            worker.MessagesLogged += ProxyHandler;
        }

        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Any failure is logged and turned into a fault for the client, so the caller sees it
        /// instead of a dropped channel.
        /// </summary>
        public void LogMessage(LogEntry entry)
        {
            try
            {
                worker.LogMessage(entry);
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), @"Log error", ex, true);
            }
        }

        /// <summary>
        /// Errors sending to the client are swallowed so a broken callback channel never fails the
        /// logger that raised the event.
        /// </summary>
        void ProxyHandler(object sender, LogEntry[] args)
        {
            try
            {
                proxy.MessagesLogged(args);
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribe before closing the proxy so no event tries to push entries through a
                // closed channel.
                worker.MessagesLogged -= ProxyHandler;
                ((ICommunicationObject)proxy).SafeClose();
            }

            base.Dispose(disposing);
        }
    }
}
