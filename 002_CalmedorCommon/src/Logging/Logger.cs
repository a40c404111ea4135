/*
 * Builds log entries tagged with this logger's name, source and level, and hands each one to
 * whatever LoggerWorkers.Get() returns. If that returns null, the message is dropped. Error folds
 * an exception's text and its Data pairs into the message. GetSubLogger names each sub-logger from
 * this name, a static counter shared by every Logger, and the given subname.
 */
using System;
using System.Text;
using System.Threading;
using Calmedor.ComLib;

namespace Calmedor.Common.Logging
{
    public class Logger : ILogger
    {
        public Logger(string name, string source = "Service")
        {
            // The name is required because it goes into every entry and every sub-logger name,
            // while source may be null.
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            _name = name;
            _source = source;
        }

        public void Debug(string message)
        {
            LogMessage(message, LogLevel.Debug);
        }

        public void Info(string message)
        {
            LogMessage(message, LogLevel.Info);
        }

        public void Warn(string message)
        {
            LogMessage(message, LogLevel.Warn);
        }

        public void Error(string message, Exception exception = null)
        {
            var sb = new StringBuilder(message);

            if (exception != null)
            {
                sb.AppendLine();
                sb.AppendLine(exception.ToString());

                // For example, Data holding key "id" with value 5 adds the lines "Exception data:"
                // and "id: 5" after the exception text.
                if (exception.Data.Count > 0)
                {
                    sb.AppendLine("Exception data:");

                    var enumerator = exception.Data.GetEnumerator();

                    // The cast gives null when the enumerator is not IDisposable, and a using
                    // block on null disposes nothing.
                    using (enumerator as IDisposable)
                    {
                        while (enumerator.MoveNext())
                        {
                            var de = (System.Collections.DictionaryEntry)enumerator.Current;
                            sb.AppendLine($"{de.Key}: {de.Value}");
                        }
                    }
                }
            }

            LogMessage(sb.ToString(), LogLevel.Error);
        }


        public IDisposableLogger GetSubLogger(string subname)
        {
            // Interlocked.Increment gives each call a distinct number even across threads; for
            // example, name "Svc", the third call overall and subname "db" give "Svc-3-db".
            return new Implementation.SubLogger(string.Format("{0}-{1}-{2}", _name, Interlocked.Increment(ref _logInstanceCounter), subname));
        }

        #region Helpers

        private void LogMessage(string message, LogLevel level)
        {
            var logEntry = new LogEntry();
            logEntry.Message = message;
            logEntry.Level = level;
            logEntry.LoggerName = _name;
            logEntry.Source = _source;
            // When Get() returns null, the entry is discarded without any error.
            LoggerWorkers.Get()?.LogMessage(logEntry);
        }

        #endregion

        #region Properties

        public string Name
        {
            get
            {
                return _name;
            }
        }

        #endregion

        #region Private fields

        private readonly string _name;

        private readonly string _source;

        /// <summary>
        /// Because the counter is static, sub-logger numbers stay distinct across all Logger
        /// instances, not just within one.
        /// </summary>
        private static int _logInstanceCounter;

        #endregion
    }
}
