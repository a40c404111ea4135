/*
 * Per-session service that hands each client's log entries to a worker and sends entries the
 * worker reports back over the client's callback channel; the base class logs when the session
 * opens and closes.
 */
using System;
using System.ServiceModel;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Logging.Sessions;

namespace Logging.Services
{
	[ServiceBehavior(
		InstanceContextMode = InstanceContextMode.PerSession,
		ConcurrencyMode = ConcurrencyMode.Multiple,
		IncludeExceptionDetailInFaults = true)]
	class LogService : SessionLoggerBase, ILog
	{
		private readonly ILogCallback callback;
		private readonly LoggerWorker loggerWorker;

		public bool Ping()
		{
			return true;
		}

		public void LogMessage(LogEntry entry)
		{
			try
			{
				loggerWorker.LogMessage(entry);
			}
			catch (Exception err)
			{
				// Failures are logged through the session logger and returned to the client as a
				// fault.
				throw Calmedor.Common.Rpc.ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), 
					StringProvider.ErrorCommandNotSent, err, true);
			}
		}

		private void LoggerWorker_MessagesLogged(object sender, LogEntry[] entries)
		{
			// Errors from a failed callback are swallowed so they do not propagate back to the
			// code raising the event.
			try
			{
				callback.MessagesLogged(entries);
			}
			catch (Exception)
			{
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Detached before closing the callback so later worker events stop reaching this
				// session.
				loggerWorker.MessagesLogged -= LoggerWorker_MessagesLogged;

				((ICommunicationObject)callback).SafeClose();
			}

			base.Dispose(disposing);
		}
	}
}
