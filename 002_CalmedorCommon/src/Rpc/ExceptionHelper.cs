/*
 * Logs a client error, to Sentry by default, and returns a FaultException for the caller to throw.
 */
using System;
using System.ServiceModel;
using Calmedor.Common.Logging;
namespace Calmedor.Common.Rpc
{
	public abstract class ExceptionHelper
	{
		public static Exception LogErrorAndRaiseFault(ILogger logger, string message, Exception e, bool logToSentry = true)
		{
			if (logToSentry)
			{
				logger.ErrorWithSentry("Client error: " + message, e, null, null);
			}
			else
			{
				logger.Error("Client error: " + message, e);
			}
			// Only the exception's message goes into the fault; the inner exception and stack stay
			// in the log.
			return new FaultException(e.Message);
		}
	}
}
