/*
 * Builds log entries tagged with this logger's name and level and hands them to a LoggerWorker
 * once one can be obtained. Until LoggerWorkers.Get returns a worker, entries wait in a queue
 * shared by all instances. The first call that finds a worker flushes that queue in arrival order
 * before writing its own entry. Error messages are expanded with the exception text and its Data
 * pairs.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using Calmedor.ComLib;
using Calmedor.Common.Logging;

namespace Calmedor.Common.Logging
{
    [Obsolete("Don't use it directly. Use factory instead.")]
    internal class MemoryLogger : ILogger
    {
        /// <summary>
        /// Static, so every sub-logger from any instance gets a process-wide, increasing number.
        /// </summary>
        private static int _subLoggerIndex;

        private LoggerWorker _worker;

        /// <summary>
        /// Static, so entries logged by any instance before a worker exists share one backlog.
        /// </summary>
        private static readonly ConcurrentQueue<LogEntry> _pending = new ConcurrentQueue<LogEntry>();

        private readonly string _name;

        public string Name => _name;

        public MemoryLogger(string name)
        {
            _name = name;
        }

        public void Debug(string message)
        {
            Log(message, LogLevel.Debug);
        }

        public void Info(string message)
        {
            Log(message, LogLevel.Info);
        }

        public void Warn(string message)
        {
            Log(message, LogLevel.Warn);
        }

        public void Error(string message, Exception e = null)
        {
            // Message "Save failed" with an exception whose Data holds "file" = "a.txt" becomes
            // the message, the exception text, "EXTRA ERROR INFO:", then "file: a.txt".
            var stringBuilder = new System.Text.StringBuilder(message);
            if (e != null)
            {
                stringBuilder.AppendLine();
                stringBuilder.AppendLine(e.ToString());
                if (e.Data.Count > 0)
                {
                    stringBuilder.AppendLine("EXTRA ERROR INFO:");
                    IDictionaryEnumerator enumerator = e.Data.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            DictionaryEntry dictionaryEntry = (DictionaryEntry)enumerator.Current;
                            stringBuilder.AppendLine(string.Format("{0}: {1}", dictionaryEntry.Key, dictionaryEntry.Value));
                        }
                    }
                    finally
                    {
                        if (enumerator is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                    }
                }
            }
            Log(stringBuilder.ToString(), LogLevel.Error);
        }

        public IDisposableLogger GetSubLogger(string subname)
        {
            int index = Interlocked.Increment(ref _subLoggerIndex);
            // For logger "Main" and the third sub-logger requested, named "db", the name is
            // "Main/3/db". The counter keeps same-named sub-loggers apart.
            return new MemorySubLogger(string.Format("{0}/{1}/{2}", Name, index, subname));
        }

        private void Log(string message, LogLevel level)
        {
            var entry = new LogEntry
            {
                Message = message,
                Level = level,
                LoggerName = Name
            };
            // The worker is looked up lazily and cached. While Get returns null, each call retries
            // the lookup.
            if (_worker == null)
            {
                _worker = LoggerWorkers.Get();
            }
            LoggerWorker worker = _worker;
            if (worker == null)
            {
                _pending.Enqueue(entry);
                return;
            }
            // Draining the backlog first keeps older buffered messages ahead of the new entry.
            while (_pending.TryDequeue(out var result))
            {
                worker.LogMessage(result);
            }
            worker.LogMessage(entry);
        }
    }
}
