/*
 * Forwards messages at four severities to the log source of the application's client services, and
 * falls back to a Sentry queue while that log source is not yet available. Debug, Info, Warn and
 * Error all pass through LogMessage, which builds a LogEntry tagged with this logger's name. Error
 * first appends the exception's text and its Data entries. The services come from AppContext when
 * it is set, and otherwise from the startup host.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using App.LogEvents;
using App.Logging;
using App.Navigation.Context;
using Calmedor.Common.Logging;
using Calmedor.Common.Sentry;
using Calmedor.ComLib;
using LoggingAdapters;
using StartupBootstrap;

namespace FallbackLogging
{
    /// <summary>
    /// Don't use it directly. Use factory instead.
    /// </summary>
    [Obsolete("Don't use it directly. Use factory instead.")]
    class FallbackSentryLogger : ILogConfiguration, ILogger
    {
        private readonly String _name;
        /// <summary>
        /// Shared by all instances and incremented atomically, so sub-logger names stay distinct
        /// across threads.
        /// </summary>
        private static Int32 _subLoggerCounter;

        private IClientServices _appContext;
        public IClientServices AppContext
        {
            private get { return _appContext; }
            set { _appContext = value; }
        }

        /// <summary>
        /// Defaults to true, so messages logged before the log source exists still reach Sentry.
        /// </summary>
        private bool _logToSentryOnNullLog = true;
        public bool LogToSentryOnNullLog
        {
            private get { return _logToSentryOnNullLog; }
            set { _logToSentryOnNullLog = value; }
        }

        public FallbackSentryLogger(String name)
        {
            _name = name ?? throw new ArgumentNullException("name");
        }

        public virtual void Debug(String message)
        {
            // Debug messages are recorded at Trace level.
            LogMessage(message, LogLevel.Trace);
        }

        public virtual void Info(String message)
        {
            LogMessage(message, LogLevel.Info);
        }

        public virtual void Warn(String message)
        {
            LogMessage(message, LogLevel.Warning);
        }

        public virtual void Error(String message, Exception exception = null)
        {
            StringBuilder builder = new StringBuilder(message);

            if (exception != null)
            {
                // The blank line separates the caller's message from the exception's full text.
                builder.AppendLine().AppendLine(exception.ToString());

                if (exception.Data.Count > 0)
                {
                    builder.AppendLine("Exception info:");

                    // Each Data pair becomes one "key: value" line.
                    foreach (DictionaryEntry dataEntry in exception.Data)
                    {
                        builder.AppendLine(String.Format("{0}: {1}", dataEntry.Key, dataEntry.Value));
                    }
                }
            }

            LogMessage(builder.ToString(), LogLevel.Error);
        }

        public IDisposableLogger GetSubLogger(String name)
        {
            // For example, logger "App" with the counter at 2 and name "Db" yields "App.3.Db".
            return new DebugLogger(String.Format("{0}.{1}.{2}", _name, Interlocked.Increment(ref _subLoggerCounter), name));
        }

        public String Name
        {
            get { return _name; }
        }

        private void LogMessage(String message, LogLevel level)
        {
            LogEntry entry = new LogEntry { Level = level, Message = message, LoggerName = _name };

            // Resolved on every call, so an AppContext assigned later applies to the next message.
            IClientServices context = AppContext ?? StartupApplication.GetAppHost();
            ILogSource log = context.ServiceInterface.Log;
            if (log != null)
            {
                try
                {
                    // Exceptions from the log source are ignored, so logging never throws into the
                    // caller.
                    log.LogMessage(entry);
                }
                catch (Exception)
                {
                }
            }
            if (LogToSentryOnNullLog)
            {
                // Only a missing log source sends to Sentry. The entry is re-queued at Error level
                // whatever its original level, with a prefix and without the logger name.
                if (log == null)
                {
                    //logger is not fully initalised yet, log to sentry to avoid loosing messages
                    SentryLogger.Me.EnqueueLogEntry(new LogEntry { Level = LogLevel.Error, Message = "Sending unsent log to sentry: " + entry.Message });
                }
            }
        }
    }
}
