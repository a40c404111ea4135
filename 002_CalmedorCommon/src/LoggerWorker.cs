/*
 * Writes log entries to a file on a background task, through one static worker instance. Init
 * stops any previous worker and builds a new one. LogMessage drops entries below the minimum level
 * and queues the rest. The background loop sleeps on an event until something is queued, then
 * writes each entry as a line. It flushes and raises MessagesLogged in batches. On startup, an
 * existing file over 2097152 bytes is first cut down to its tail, and the static Dispose stops the
 * loop and closes the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ComLib;

namespace Calmedor.Common
{
    public class LoggerWorker : IDisposable
    {
        /// <summary>
        /// The one worker used by all static methods; Init replaces it and the static Dispose
        /// clears it to null.
        /// </summary>
        private static LoggerWorker _worker;

        private readonly StreamWriter _logWriter;

        private readonly ConcurrentQueue<LogEntry> _messageBuffer;

        /// <summary>
        /// Set by EnqueueMessage and reset by the loop; this is the only thing that wakes the
        /// background task when it is idle.
        /// </summary>
        private readonly ManualResetEventSlim _shouldWrite;

        private readonly CancellationTokenSource _cts;

        private readonly LogLevel _minLevel;

        private bool _isDisposed = false;

        public static event EventHandler<LogEntry[]> MessagesLogged;

        private LoggerWorker(string logPath, LogLevel logLevel)
        {
            if (!Path.IsPathRooted(logPath))
            {
                throw new ArgumentException("Message", nameof(logPath));
            }

            _minLevel = logLevel;

            var dllPath = new FileInfo(logPath);

            if (dllPath.Exists)
            {
                // The file is renamed to ".tmp" and copied back from offset Length - 512000, so a
                // 3000000-byte file is kept from byte 2488000 on. Any exception here is swallowed,
                // and the file is then opened for append either way.
                if (dllPath.Length > 2097152)
                {
                    try
                    {
                        var compressedDllPath = logPath + ".tmp";

                        if (File.Exists(compressedDllPath))
                        {
                            File.Delete(compressedDllPath);
                        }

                        File.Move(dllPath.FullName, compressedDllPath);

                        using (var r = new StreamReader(compressedDllPath))
                        {
                            using (var w = new StreamWriter(logPath))
                            {
                                r.BaseStream.Seek(dllPath.Length - 512000, SeekOrigin.Begin);

                                // The seek can land mid-line, so the first line read is discarded
                                // and copying starts at a line boundary.
                                r.ReadLine();

                                while (r.Peek() != -1)
                                {
                                    var line = r.ReadLine();

                                    w.WriteLine(line);
                                }
                            }
                        }

                        File.Delete(compressedDllPath);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            // FileShare.Read lets other readers open the log while this writer holds it.
            _logWriter = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.Read));

            _messageBuffer = new ConcurrentQueue<LogEntry>();

            _shouldWrite = new ManualResetEventSlim();

            _cts = new CancellationTokenSource();

            TaskFactory taskFactory = Task.Factory;

            taskFactory.StartNew(
                () =>
                    {
                        // This batch list is local to the task and touched by no other thread.
                        var buffer = new List<LogEntry>();

                        void FlushBuffer()
                        {
                            try
                            {
                                _logWriter.Flush();
                            }
                            catch
                            {
                                // ignored
                            }

                            OnMessagesLogged(buffer.ToArray());

                            buffer.Clear();
                        }

                        while (true)
                        {
                            try
                            {
                                // The event is reset before the queue is checked, so an entry
                                // queued after the check sets the event again and Wait returns at
                                // once.
                                _shouldWrite.Reset();

                                if (_messageBuffer.IsEmpty)
                                {
                                    _shouldWrite.Wait(_cts.Token);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Cancellation by Dispose, or a disposed event, ends the task
                                // quietly; any other exception is rethrown and faults the task.
                                if (ex is ObjectDisposedException || ex is OperationCanceledException)
                                {
                                    return;
                                }

                                throw;
                            }

                            while (!_messageBuffer.IsEmpty)
                            {
                                if (!_messageBuffer.TryDequeue(out var item))
                                {
                                    continue;
                                }

                                try
                                {
                                    _logWriter.WriteLine(item.ToString());
                                }
                                catch
                                {
                                    // ignored
                                }

                                buffer.Add(item);

                                if (buffer.Count != 10)
                                {
                                    continue;
                                }

                                FlushBuffer();
                            }

                            if (buffer.Count > 0)
                            {
                                FlushBuffer();
                            }
                        }
                        // ReSharper disable once FunctionNeverReturns
                    }, _cts.Token);
        }

        public static void Init(string logPath, LogLevel logLevel)
        {
            // Any earlier worker is disposed first, so its writer is closed before the new one
            // opens the same path.
            Dispose();

            _worker = new LoggerWorker(logPath, logLevel);
        }

        public static void LogMessage(LogEntry entry)
        {
            if (_worker == null)
            {
                return;
            }

            if (_worker._isDisposed)
            {
                return;
            }

            // Levels are compared by their ordering; any entry below the configured minimum is
            // dropped.
            if (_worker._minLevel > entry.Level)
            {
                return;
            }

            _worker.EnqueueMessage(entry);
        }

        private void EnqueueMessage(LogEntry entry)
        {
            _messageBuffer.Enqueue(entry);
            _shouldWrite.Set();
        }

        private void OnMessagesLogged(LogEntry[] entries)
        {
            // Handlers run on the background task, not on the thread that logged the entry.
            MessagesLogged?.Invoke(this, entries);
        }

        public static void Dispose()
        {
            // With no worker, only the field is set to null; a worker that is already disposed
            // returns early.
            if (_worker != null)
            {
                if (_worker._isDisposed)
                {
                    return;
                }

                _worker.Dispose(true);
            }

            _worker = null;
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool dispose)
        {
            if (dispose)
            {
                // The flag is set before cancelling, so LogMessage stops queueing entries. The
                // cancel then wakes the waiting loop before the writer, the event and the token
                // source are disposed.
                _isDisposed = true;

                _cts.Cancel();

                _logWriter.Dispose();

                _shouldWrite.Dispose();

                _cts.Dispose();
            }
        }
    }
}
