/*
 * Builds log entries tagged with the logger's name and a level, and hands them to the LoggerWorker
 * registered for the current key in LoggerWorkers. Entries logged while no worker is registered
 * wait in a queue shared by all instances. The next call that finds a worker passes that queue on
 * before its own entry, so earlier entries reach the worker first. Error folds the exception and
 * its Data entries into the message text.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Calmedor.ComLib;
using Calmedor.Common.Logging;

namespace Calmedor.Common.Logging.Implementation
{
   [Obsolete("Don't use it directly. Use factory instead.")]
   internal class QueuedLogger : ILogger
   {
      /// <summary>
      /// Static, so entries from every logger wait here together until any one of them finds a
      /// worker.
      /// </summary>
      private static readonly ConcurrentQueue<LogEntry> PendingEntries = new ConcurrentQueue<LogEntry>();

    private readonly string name;

      private static int subLoggerCount;
      /// <summary>
      /// Looked up again on each Log call while still null, so a logger created before registration
      /// binds to a worker later.
      /// </summary>
      private object worker;

      public QueuedLogger(string name)
    {
      this.name = name != null ? name : throw new ArgumentNullException(HiddenStrings.StringResources.GetString(1854));
      this.worker = LoggerWorkers.Get();
    }

    public void Debug(string message)
    {
      this.Log(message, LogLevel.Debug);
    }

    public void Info(string message)
    {
      this.Log(message, LogLevel.Info);
    }

    public void Warn(string message)
    {
      this.Log(message, LogLevel.Warn);
    }

    public void Error(string message, Exception exception = null)
    {
      StringBuilder stringBuilder = new StringBuilder(message);
      if (exception != null)
      {
        stringBuilder.AppendLine();
        stringBuilder.AppendLine(exception.ToString());
        if (exception.Data.Count > 0)
        {
          stringBuilder.AppendLine(HiddenStrings.StringResources.GetString(1866));
          foreach (DictionaryEntry current in exception.Data)
            stringBuilder.AppendLine(string.Format(HiddenStrings.StringResources.GetString(1914), current.Key, current.Value));
        }
      }
      this.Log(stringBuilder.ToString(), LogLevel.Error);
    }

    /// <summary>
    /// The counter is shared by all loggers and incremented atomically, so concurrent calls each
    /// get their own number.
    /// </summary>
    public IDisposableLogger GetSubLogger(string name) => new SubLogger(string.Format(HiddenStrings.StringResources.GetString(1934), this.Name, Interlocked.Increment(ref QueuedLogger.subLoggerCount), name));

    private void Log(string message, LogLevel level)
    {
      LogEntry logEntry = new LogEntry();
      logEntry.Message = message;
      logEntry.Level = level;
      logEntry.LoggerName = this.Name;
      if (this.worker == null)
        this.worker = LoggerWorkers.Get();
      LoggerWorker currentWorker = (LoggerWorker) this.worker;
      if (currentWorker == null)
      {
        QueuedLogger.PendingEntries.Enqueue(logEntry);
        return;
      }
      LogEntry pendingEntry;
      while (QueuedLogger.PendingEntries.TryDequeue(out pendingEntry))
        currentWorker.LogMessage(pendingEntry);
      currentWorker.LogMessage(logEntry);
    }

    public string Name => this.name;
  }
}
