/*
 * Queues log entries and exceptions for delivery to a Sentry server through the SharpRaven client
 * in `_client`, and can keep JSON backup files so that unsent packets survive a restart. The
 * enqueue methods build a packet, write it to a backup file when a folder is set, push it onto the
 * primary queue and signal an event. A background task waits on that event, drains the primary
 * queue, sends each packet and moves failed ones to a retry queue. A 30-second timer resends
 * packets from the retry queue. A successful send deletes the packet's backup file, and
 * InitBackupFolder reloads any files left over into the primary queue.
 */
using ComLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpRaven;
using SharpRaven.Data;
using SharpRaven.Data.Context;

namespace Calmedor.Common {
    public partial class SentryLogger : IDisposable {
        /// <summary>
        /// Primary queue, filled by the enqueue methods and InitBackupFolder and drained only by
        /// ProcessRequests.
        /// </summary>
        private readonly ConcurrentQueue<SentryMessageBackup> _requests;
        /// <summary>
        /// Retry queue for packets whose send returned no event id; ProcessRequests adds to it and
        /// RetryFailedRequests drains it.
        /// </summary>
        private readonly ConcurrentQueue<SentryMessageBackup> _requests2;
        /// <summary>
        /// Stays null until InitBackupFolder runs; while it is null, EnqueueSentryMessage writes no
        /// backup file.
        /// </summary>
        private string _backupFilepath;
        /// <summary>
        /// Wakes the worker when `_requests` may hold new items; set by the enqueue path,
        /// InitBackupFolder and Dispose.
        /// </summary>
        private readonly ManualResetEventSlim _enqueEvent = new ManualResetEventSlim();
        private readonly CancellationTokenSource _tokenSource;
        private static SentryLogger _instance;
        /// <summary>
        /// Makes a timer callback that fires while an earlier one is still retrying return at once.
        /// </summary>
        private bool _dumpRequests;
        private readonly Timer _timer;

        public event SentryExceptionOccured OnSentryExceptionOccured;

        /// <summary>
        /// Creates the instance on first access; after Dispose clears `_instance`, the next access
        /// builds a new logger with a new worker and timer.
        /// </summary>
        public static SentryLogger Me {
            get {
                if (_instance == null) {
                    _instance = new SentryLogger();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Supplies the settings text attached to exception reports; if it is unset, throws or
        /// returns null, "Unknown" is sent instead.
        /// </summary>
        public Func<string> OnGetUserSettings { get; set; }

        /// <summary>
        /// Each file in the "Error Backup" subfolder is read as a JsonPacket. Files that read as
        /// null or fail to parse are deleted. Valid ones are queued together with their path, so a
        /// later successful send removes them.
        /// </summary>
        public void InitBackupFolder(string backupFolder) {
            if (backupFolder == null) {
                throw new ArgumentNullException(nameof(backupFolder));
            }

            this._backupFilepath = Path.Combine(backupFolder, "Error Backup");

            if (!Directory.Exists(this._backupFilepath)) {
                Directory.CreateDirectory(this._backupFilepath);
            }

            // Lets the deserializer rebuild SharpRaven message objects from their stored "message"
            // text.
            var jsonConverterCollection = new JsonConverterCollection {
                new JsonPacketConverter()
            };

            foreach (var file in Directory.EnumerateFiles(this._backupFilepath)) {
                SentryMessageBackup item;

                try {
                    var json = JsonHelpers.DeserializeFromFile<JsonPacket>(file, jsonConverterCollection);
                    if (json == null) {
                        IOTools.SafeDelete(file);
                        continue;
                    }

                    item = new SentryMessageBackup();
                    item.Packet = json;
                    item.FilePath = file;
                } catch (Exception) {
                    IOTools.SafeDelete(file);
                    continue;
                }

                _requests.Enqueue(item);
            }

            _enqueEvent.Set();
        }
        
        /// <summary>
        /// True while the worker is idle waiting for work, and false while it is draining the
        /// queue.
        /// </summary>
        public bool IsEmpty { get; private set; }

        /// <summary>
        /// Release is taken from the executing assembly's file version. The timer first fires
        /// immediately (due time 0) and then every 30000 ms, and the worker task runs on the
        /// cancellation token that Dispose cancels.
        /// </summary>
        private SentryLogger() {
            var ravenClient = new SentryClient("https://PUBLIC_KEY@sentry.example/8") {
                Release = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion).ToString()
            };

            _client = ravenClient;

            // Capture errors raised by the client are passed on to OnSentryExceptionOccured
            // subscribers.
            _client.ErrorOnCapture += this.Client_ErrorOnCapture;

            this._requests2 = new ConcurrentQueue<SentryMessageBackup>();
            this._requests = new ConcurrentQueue<SentryMessageBackup>();
            this._tokenSource = new CancellationTokenSource();

            this._timer = new Timer(this.Backgroundworker_DoWork, null, 0, 30000);

            Task.Factory.StartNew(this.ProcessRequests, this._tokenSource.Token);
        }

        private void ProcessRequests() {
            while (true) {
                try {
                    // The event is reset before the emptiness check. An enqueue that lands after
                    // the check therefore sets the event again and is not lost while the worker
                    // waits.
                    this._enqueEvent.Reset();
                    if (_requests.IsEmpty) {
                        this.IsEmpty = true;
                        this._enqueEvent.Wait(this._tokenSource.Token);
                    }
                } catch (Exception ob) when (ob is ObjectDisposedException || ob is OperationCanceledException) {
                    return;
                }

                this.IsEmpty = false;

                var currentlyTransferringRequests = new List<SentryMessageBackup>();

                // Packets that send successfully are dropped; failures are collected and handed to
                // the retry queue once the primary queue has been drained.
                while (!_requests.IsEmpty) {
                    SentryMessageBackup res;
                    if (!_requests.TryDequeue(out res)) {
                        continue;
                    }

                    if (this.SendRequest(res) != null) {
                        continue;
                    }

                    currentlyTransferringRequests.Add(res);
                }

                foreach (var sentryMessage in currentlyTransferringRequests) {
                    this._requests2.Enqueue(sentryMessage);
                }
            }
        }

        /// <summary>
        /// Timer callback; the flag is cleared in finally, so an exception while retrying does not
        /// block later ticks.
        /// </summary>
        private void Backgroundworker_DoWork(object state) {
            if (_dumpRequests) {
                return;
            }

            _dumpRequests = true;

            try {
                RetryFailedRequests();
            } finally {
                _dumpRequests = false;
            }
        }

        /// <summary>
        /// LogLevel.None and any value not listed map to Debug.
        /// </summary>
        private static SharpRaven.Data.ErrorLevel ConvertLogLevelToSentryErrorLevel(LogLevel level) {
            switch (level) {
                case LogLevel.None:
                    return SharpRaven.Data.ErrorLevel.Debug;
                case LogLevel.Info:
                    return SharpRaven.Data.ErrorLevel.Info;
                case LogLevel.Warn:
                    return SharpRaven.Data.ErrorLevel.Warning;
                case LogLevel.Error:
                    return SharpRaven.Data.ErrorLevel.Error;
                default:
                    return SharpRaven.Data.ErrorLevel.Debug;
            }
        }
        
        /// <summary>
        /// Fingerprint entries are copied one by one only when the message has a fingerprint list.
        /// </summary>
        private static SentryEvent CreateSentryEvent(SentryMessage message) {
            var ErrorLevel = ConvertLogLevelToSentryErrorLevel(message.Level);

            var sentryEvent = new SentryEvent(message.Exception) {
                Message = message.Message,
                Level = ErrorLevel,
                Extra = message.Extra
            };

            if (message.Fingerprint != null) {
                foreach (var finger in message.Fingerprint) {
                    sentryEvent.Fingerprint.Add(finger);
                }
            }

            return sentryEvent;
        }

        /// <summary>
        /// Send returns the event id, or null when it did not succeed. The id is written back to
        /// the originating message when there is one (items reloaded from disk have none), and the
        /// backup file is deleted only on success.
        /// </summary>
        private string SendRequest(SentryMessageBackup sentryMessage) {
            string eventId = _client.Send(sentryMessage.Packet);

            if (sentryMessage.Message != null) {
                sentryMessage.Message.EventId = eventId;
            }

            if (eventId != null) {
                IOTools.SafeDelete(sentryMessage.FilePath);
            }

            return eventId;
        }

        /// <summary>
        /// Stops at the first failure and puts that packet back at the end of the queue, so each
        /// tick makes at most one failed attempt and leaves the rest for the next tick.
        /// </summary>
        private void RetryFailedRequests() {
            while (!_requests2.IsEmpty) {
                SentryMessageBackup sentryMessage;
                if (!_requests2.TryDequeue(out sentryMessage)) {
                    continue;
                }

                if (this.SendRequest(sentryMessage) != null) {
                    continue;
                }

                _requests2.Enqueue(sentryMessage);
                return;
            }
        }

        /// <summary>
        /// Returns the contexts SharpRaven fills in for a new event, built from a throwaway event
        /// with an empty message.
        /// </summary>
        public static Contexts GetContexts() {
            return new SentryEvent(new SharpRaven.Data.SentryMessage("")).Contexts;
        }

        public void EnqueueLogEntry(LogEntry entry, Dictionary<string, string> extra = null) {
            Enqueue(null, entry.Message, entry.Level, extra);
        }

        public void EnqueueException(Exception ex, string message = null, Dictionary<string, string> extra = null) {
            Enqueue(ex, message, LogLevel.Error, extra);
        }

        /// <summary>
        /// For exceptions, Extra is created if missing and these keys are overwritten: system
        /// description, private working set in MB for two processes, three culture names and the
        /// settings text.
        /// </summary>
        public void EnqueueSentryMessage(SentryMessage message) {
            if (message == null) {
                throw new ArgumentNullException(nameof(message));
            }

            if (message.Exception != null) {
                if (message.Extra == null) {
                    message.Extra = new Dictionary<string, string>();
                }

                message.Extra["System"] = SystemInfo.GetDescription();
                message.Extra["ClientMemoryUsage"] = GetPerformanceCounter("VpnClient");
                message.Extra["ServiceMemoryUsage"] = GetPerformanceCounter("VpnService");
                message.Extra["BackupCurrentCulture"] = CultureInfo.CurrentCulture.Name;
                message.Extra["BackupCurrentUICulture"] = CultureInfo.CurrentUICulture.Name;
                message.Extra["BackupInstalledUICulture"] = CultureInfo.InstalledUICulture.Name;
                message.Extra["SettingsFileContent"] = this.GetSettingsFileContent();
            }

            var backup = new SentryMessageBackup();
            backup.Message = message;
            backup.Packet = _client.CreatePacket(CreateSentryEvent(message));

            if (this._backupFilepath != null) {
                // The file name is a new GUID in "N" format, which is 32 hex digits without
                // hyphens.
                backup.FilePath = Path.Combine(this._backupFilepath, Guid.NewGuid().ToString("N"));
                JsonHelpers.SerializeToFile(backup.Packet, backup.FilePath);
            }

            // Add message to the to be send queue.
            _requests.Enqueue(backup);

            // Wakes the worker if it is waiting on an empty queue.
            _enqueEvent.Set();
        }
        
        /// <summary>
        /// Converts the private working set to whole megabytes. For example, 52428800 bytes /
        /// 1048576 gives 50, returned as "50". Any failure, such as no process with that name,
        /// gives "Unknown".
        /// </summary>
        private static string GetPerformanceCounter(object processName) {
            try {
                using (var ramCounter = new PerformanceCounter("Process", "Working Set - Private", (string)processName)) {
                    var bytes = Convert.ToInt32(ramCounter.NextValue() / 1048576f);

                    return bytes.ToString(CultureInfo.InvariantCulture);
                }
            } catch (Exception) {
                return ("Unknown");
            }
        }
        
        private string GetSettingsFileContent() {
            try {
                string result = this.OnGetUserSettings() ?? "Unknown";
                return result;
            } catch (Exception) {
                return ("Unknown");
            }
        }

        private void Enqueue(Exception ex, string message, LogLevel level, Dictionary<string, string> extra = null) {
            var sentryMessage = new SentryMessage {
                Exception = ex,
                Message = message,
                Level = level,
                Extra = extra
            };

            EnqueueSentryMessage(sentryMessage);
        }

        /// <summary>
        /// Setting the event and cancelling the token wakes the worker so that it exits. Clearing
        /// `_instance` makes Me build a new logger. Packets still in memory are not sent, but their
        /// backup files stay on disk for a later InitBackupFolder.
        /// </summary>
        public void Dispose() {
            this._enqueEvent.Set();
            this._tokenSource.Cancel();
            this._enqueEvent.Dispose();
            this._tokenSource.Dispose();
            this._timer.Dispose();

            _instance = null;
        }

        /// <summary>
        /// The handler is copied to a local first so the null check and the call see the same
        /// delegate.
        /// </summary>
        private void Client_ErrorOnCapture(Exception obj) {
            var handler = this.OnSentryExceptionOccured;
            handler?.Invoke(obj);
        }

        /// <summary>
        /// Links a packet to its backup file path and to the message it came from; Message is null
        /// for packets reloaded from disk.
        /// </summary>
        private class SentryMessageBackup {
            public JsonPacket Packet { get; set; }

            public string FilePath { get; set; }

            public SentryMessage Message { get; set; }
        }

        #region Json deserialization JsonConverter

        /// <summary>
        /// Used only for reading, since WriteJson throws. It loads the object's "message" property
        /// as a string and turns it into a SharpRaven message through that type's conversion from
        /// string.
        /// </summary>
        private class JsonPacketConverter : JsonConverter {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
                throw new NotSupportedException();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
                return (SharpRaven.Data.SentryMessage)(string)JObject.Load(reader)["message"];
            }

            public override bool CanConvert(Type objectType) {
                return objectType == typeof(SharpRaven.Data.SentryMessage);
            }
        }

        #endregion
    }

    /// <summary>
    /// Signature of the event raised when the Sentry client reports a capture error.
    /// </summary>
    public delegate void SentryExceptionOccured(Exception exception);
}
