/*
 * Wraps a logger name and source into LogEntry records and hands them to LoggerWorker, with
 * optional string formatting and exception forwarding to SentryLogger.
 */
using System;
using ComLib;

namespace Calmedor.Common
{
    public class Logger
    {
        private readonly string loggerName;

        private readonly string source;

        /// <summary>
        /// Only loggerName is checked for null; source is stored as given.
        /// </summary>
        public Logger(string loggerName, string source = "Service")
        {
            this.loggerName = loggerName ?? throw new ArgumentNullException(nameof(loggerName)); 
            this.source = source;
        }

        public void Exception(Exception e, string message, bool showMessage = true)
        {
            // For example, message "Save failed" with e.Message "Disk full" gives "Save failed =>
            // Disk full"; an empty message gives just "Disk full".
            var logMessage = string.IsNullOrEmpty(message)
                ? $@"{e.Message}"
                : $@"{message} => {e.Message}";

            Log(logMessage, LogLevel.Error);

            // The exception is logged at Error level in either case; showMessage only decides
            // whether it is also queued with SentryLogger.
            if (showMessage)
            {
                SentryLogger.Me.EnqueueException(e, message);
            }
        }

        public void Debug(string message, params object[] args)
        {
            Log(LogLevel.Debug, message, args);
        }

        public void Info(string message, params object[] args)
        {
            Log(LogLevel.Info, message, args);
        }

        public void Warn(string message, params object[] args)
        {
            Log(LogLevel.Warn, message, args);
        }

        public void Error(string message, params object[] args)
        {
            Log(LogLevel.Error, message, args);
        }

        private void Log(LogLevel level, string message, params object[] args)
        {
            if (args == null)
            {
                // The reported parameter name is message when message is null, otherwise args.
                throw new ArgumentNullException(message == null ? nameof(message) : nameof(args));
            }

            // With no arguments the text is left as is, so Info("{x}") logs "{x}" literally, while
            // Info("a {0}", 5) logs "a 5".
            if (args.Length > 0)
            {
                message = string.Format(message, args);
            }

            Log(message, level);
        }

        private void Log(string message, LogLevel level)
        {
            var logEntry = new LogEntry
            {
                Message = message,
                Level = level,
                LoggerName = loggerName,
                Source = source
            };

            LoggerWorker.LogMessage(logEntry);
        }
    }
}
