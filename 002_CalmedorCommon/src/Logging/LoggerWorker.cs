using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.ComLib;

namespace Calmedor.Common.Logging
{
    /// <summary>
    /// Class used for logging messages to disk.
    /// </summary>
    public class LoggerWorker : IDisposable
    {
        /// <summary>
        /// Class filestream.
        /// </summary>
        private StreamWriter _writer;

        /// <summary>
        /// Background task that writes queued messages.
        /// </summary>
        private Task _task;

        /// <summary>
        /// Queue of messages that should be logged.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> _messages;

        /// <summary>
        /// Used for canceling loggin task.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Strategy for signalling thread that should handle logging.
        /// </summary>
        private readonly ManualResetEventSlim _messagesReady;

        /// <summary>
        /// Path where logs should be stored.
        /// </summary>
        private readonly string _directoryPath;

        /// <summary>
        /// Name of the log file.
        /// </summary>
        private readonly string _fileName;

        /// <summary>
        /// Level of logging.
        /// </summary>
        private readonly LogLevel _logLevel;

        /// <summary>
        /// True if the worker is disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// True if the worker was started and log files were cleaned in this session.
        /// </summary>
        private bool _cleaned;

        /// <summary>
        /// Delegate for logged message event.
        /// </summary>
        private EventHandler<LogEntry[]> _loggedMessages;

        /// <summary>
        /// Invoked when new messages are available.
        /// </summary>
        public event EventHandler<LogEntry[]> MessagesLogged
        {
            add => _loggedMessages += value;
            remove => _loggedMessages -= value;
        }

        /// <summary>
        /// Initialize LoggerWorker with path where logs should be stored and file name.
        /// </summary>
        public LoggerWorker(string directoryPath, string fileName, LogLevel logLevel)
        {
            // Only rooted paths are accepted. A relative path throws ArgumentException.
            if (!Path.IsPathRooted(directoryPath))
                throw new ArgumentException(
                    "Directory path must contains the root directory. That is for example C:\\", 
                    nameof(directoryPath));
            _directoryPath = directoryPath;
            _fileName = fileName;
            _logLevel = logLevel;
            _messagesReady = new ManualResetEventSlim();
            _messages = new ConcurrentQueue<LogEntry>();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Start logging. This method should be before using the LogMessage method.
        /// </summary>
        public void Start()
        {
            if (_cleaned)
                return;
            // Start acts only once per instance. Later calls return before creating a second file
            // or task.
            _cleaned = true;

            DirectoryInfo directory = new DirectoryInfo(_directoryPath);
            if (!directory.Exists)
                directory.Create();
            else
            {
                //Deletes if there are more then 30 logs.

                List<FileInfo> logs = 
                    directory.EnumerateFiles("*.txt").OrderByDescending(file => file.CreationTimeUtc).ToList();

                // This keeps the newest 31 files, indices 0 to 30, ordered by creation time. For
                // example, 40 files delete indices 39 down to 31, which is nine files. Deletion
                // stops at the first failure, so the oldest files that remain may stay.
                for (int i = logs.Count - 1; i > 30; i--)
                {
                    FileInfo file = logs[i];

                    try
                    {
                        File.Delete(file.FullName);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }

            // FileMode.CreateNew throws IOException when the name exists, so this retries with a
            // fresh tick value until the name is unused.
            while (true)
            {
                DateTime dateTime = DateTime.Now;
                // The value counts 100-nanosecond intervals as a UTC file time, so names sort in
                // time order.
                long ticks = dateTime.ToFileTimeUtc();

                string filePath = Path.Combine(_directoryPath, string.Format("{0}-{1}.txt",_fileName, ticks));

                try
                {
                    //Try until there is no other files with that name.

                    _writer = new StreamWriter(new FileStream(filePath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.Read));

                    break;
                }
                catch (IOException) when (File.Exists(filePath))
                {
                }
            }

            // LongRunning asks for a dedicated thread, since this loop blocks for the lifetime of
            // the worker.
            _task = Task.Factory.StartNew(LogMessagesTask, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Add message that should be saved to disk in queue. 
        /// </summary>
        public void LogMessage(LogEntry message)
        {
            if (_disposed)
                return;
            // Entries below the configured level are dropped and never reach the file or
            // listeners.
            if (message.Level < _logLevel)
                return;
            _messages.Enqueue(message);
            // Set wakes the background task if it is waiting.
            _messagesReady.Set();
        }

        /// <summary>
        /// Task to run in a thread thread.
        /// </summary>
        private void LogMessagesTask()
        {
            const int taskBatchSize = 10;
            List<LogEntry> messagesToLog = new List<LogEntry>();

            while (true)
            {
                try
                {
                    // Reset comes before the emptiness check, so a Set from LogMessage after the
                    // check still wakes the Wait below. Reversing the order could lose that signal
                    // and leave entries waiting for the next message.
                    _messagesReady.Reset();
                    if (_messages.IsEmpty)
                        _messagesReady.Wait(_cancellationTokenSource.Token);
                }
                catch (Exception e)
                {
                    // Cancellation from Dispose, or a disposed event, ends the task; any other
                    // exception is rethrown.
                    if (e is ObjectDisposedException || e is OperationCanceledException)
                        return;
                    throw;
                }

                while (!_messages.IsEmpty)
                {
                    LogEntry currentMessage;
                    if (!_messages.TryDequeue(out currentMessage))
                        continue;

                    // A failed write is swallowed, and the entry is still added to the batch that
                    // listeners receive.
                    Try.Catch(() => _writer.WriteLine(currentMessage.ToString()));
                    messagesToLog.Add(currentMessage);

                    // Entries are flushed and reported in batches of at most ten. The remainder is
                    // sent once the queue is drained.
                    if (messagesToLog.Count == taskBatchSize)
                        FlushMessages(messagesToLog);
                }

                if (messagesToLog.Count != 0)
                    FlushMessages(messagesToLog);
            }
        }

        /// <summary>
        /// Flushes written messages to disk and notifies listeners.
        /// </summary>
        private void FlushMessages(List<LogEntry> messagesToLog)
        {
            // Write and flush errors are swallowed, so listeners are notified even when nothing
            // reached disk.
            Try.Catch(() => _writer.Flush());
            OnMessagesLogged(messagesToLog.ToArray());
            // The list is reused by the caller, so listeners get a copy made before clearing.
            messagesToLog.Clear();
        }

        private void OnMessagesLogged(LogEntry[] messages)
        {
            // The delegate is copied so a concurrent unsubscribe cannot clear it between the null
            // check and the call.
            EventHandler<LogEntry[]> messagesLogged = _loggedMessages;
            messagesLogged?.Invoke(this, messages);
        }

        /// <summary>
        /// Disposes the LoggerWorker.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes the LoggerWorker.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            // After this, LogMessage ignores new entries.
            _disposed = true;
            // Cancelling releases the task from Wait, so it returns instead of blocking.
            _cancellationTokenSource.Cancel();
            Try.Catch(() => _task?.Wait());
            _writer?.Flush();
            _writer?.Dispose();
            _messagesReady.Dispose();
            _cancellationTokenSource.Dispose();
        }
    }
}
