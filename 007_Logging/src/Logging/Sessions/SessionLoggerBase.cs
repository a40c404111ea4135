/*
 * Base for per-session services that captures the session id and a category logger when
 * constructed and writes debug entries on open and on dispose.
 */
using System;
using System.ServiceModel;
using Calmedor.Common;
using Calmedor.Common.Logging;

namespace Logging.Sessions
{
	abstract class SessionLoggerBase : IDisposable
	{
		private readonly string sessionId;
		private readonly ILogger logger;

		protected SessionLoggerBase(string category)
		{
			// OperationContext.Current is only set during a service call, so construction must
			// happen inside one.
			sessionId = OperationContext.Current.SessionId;
			logger = LoggerFactory.Get(category);
			logger.Debug(StringProvider.InfoRpcConnectionOpened + sessionId + StringProvider.ToolsClosed);
		}

		protected ILogger GetLogger()
		{
			return logger;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				logger.Debug(StringProvider.InfoRpcConnectionClosed + sessionId + StringProvider.ToolsClosed);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
