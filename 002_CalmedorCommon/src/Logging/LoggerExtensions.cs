/*
 * Logs an error through the given logger and also queues it with SentryLogger.Me, passing the
 * exception, extra key-value details and tags along unchanged.
 */
using System.Collections.Generic;
using Calmedor.Common.Sentry;
using JetBrains.Annotations;
using Calmedor.ComLib;

namespace Calmedor.Common.Logging
{
    public static class LoggerExtensions
    {
        public static void ErrorWithSentry(
            [NotNull] this ILogger logger,
            [NotNull] string message,
            System.Exception exception = null,
            Dictionary<string, string> extraInformation = null,
            IList<string> tags = null)
        {
            logger.Error(message, exception);
            // This runs after the local log call, so the message is already written even if
            // queueing fails.
            SentryLogger.Me.PrepareAndQueueSentryMessage(exception, message, LogLevel.Error, extraInformation, tags);
        }
    }
}
