/*
 * Queues log messages and exceptions for the Sentry service and sends them from a background
 * worker thread. Each message is first written as a JSON packet into an optional backup folder,
 * then sent; when sending succeeds, its backup file is deleted. InitBackupFolder reloads packets
 * left on disk by an earlier run. Packets that fail to send move to a second queue, which a
 * 30-second timer retries. The worker sleeps on a reset event that each enqueue sets, and Dispose
 * cancels it.
 */
using Configuration;
using Calmedor.ComLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpRaven;
using SharpRaven.Data;
using SharpRaven.Data.Context;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Calmedor.Common.Sentry
{
    public partial class SentryLogger : IDisposable
    {
        /// <summary>
        /// Subclass of the SharpRaven client that can turn an event into a packet and send a
        /// prebuilt packet, so the same packet can be saved to disk and sent later.
        /// </summary>
        private readonly CalmeDorRavenClient _client;
        /// <summary>
        /// Items waiting for the worker thread; filled by EnqueueSentryMessage and
        /// InitBackupFolder.
        /// </summary>
        private readonly ConcurrentQueue<SentryQueueItem> _queue;
        /// <summary>
        /// Items whose send returned no event id; only the timer drains this queue.
        /// </summary>
        private readonly ConcurrentQueue<SentryQueueItem> _failedQueue;
        /// <summary>
        /// Set by each producer to wake the worker thread; the worker resets it before it checks
        /// the queue.
        /// </summary>
        private readonly ManualResetEventSlim _dataReceivedEvent;
        private readonly CancellationTokenSource _tokenSource;
        /// <summary>
        /// Lazily created instance; Dispose clears it, so the next access to Me builds a fresh
        /// logger.
        /// </summary>
        private static SentryLogger _me;
        private string _backupLocation;
        /// <summary>
        /// Keeps timer callbacks from running ProcessFailedQueue while a previous callback is still
        /// inside it.
        /// </summary>
        private bool _isResending;
        private Timer _sendTasksSendTimer;
        /// <summary>
        /// Optional callback that supplies the user-settings text attached to exception reports.
        /// </summary>
        private Func<string> _getUserSettings;
        private bool _isEmpty;

        public static SentryLogger Me => _me ?? (_me = new SentryLogger());

        public Func<string> OnGetUserSettings
        {
            get => _getUserSettings;
            set => _getUserSettings = value;
        }

        /// <summary>
        /// Must run before messages are persisted; until it runs _backupLocation is null and
        /// EnqueueSentryMessage writes no files.
        /// </summary>
        public void InitBackupFolder(string location)
        {
            if (location == null)
                throw new ArgumentNullException(nameof(location));

            // Backups live in a "SentryLogs" subfolder of the given location.
            _backupLocation = Path.Combine(location, "SentryLogs");

            var dir = new DirectoryInfo(_backupLocation);

            if (!dir.Exists)
            {
                // Nothing to restore, but the worker is still woken so it re-checks the queue.
                _dataReceivedEvent.Set();
                return;
            }

            foreach (var file in dir.EnumerateFiles())
            {
                string path = file.FullName;
                try
                {
                    // The custom converter rebuilds the packet's message from its "Message"
                    // property, which the default deserializer cannot do for that type.
                    var items = JsonHelper.DeserializeFromFile<JsonPacket>(path, new JsonConverterCollection
                        {new SentryMessageConverter()});

                    if (items == null)
                    {
                        // An empty or null packet is useless, so its file is removed rather than
                        // retried.
                        IOHelper.SafeDelete(path);
                        continue;
                    }

                    var item = new SentryQueueItem();
                        
                    // Restored items keep their file path so a later successful send deletes the
                    // file; they have no SentryMessage, so no event id is written back.
                    item.SetJsonPacket(items);
                    item.SetFilePath(path);

                    _queue.Enqueue(item);
                }
                catch (Exception)
                {
                    // Unreadable files are deleted so they are not tried again on every start.
                    IOHelper.SafeDelete(path);
                }
            }

            DeleteEmptyBackupFolder();

            _dataReceivedEvent.Set();
        }

        public bool IsEmpty
        {
            get => _isEmpty;
            private set => _isEmpty = value;
        }

        /// <summary>
        /// Private so instances come only through Me.
        /// </summary>
        private SentryLogger()
        {
            _client = new CalmeDorRavenClient(GlobalConfig.Get("SentryDsn"))
            {
                Release = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion).ToString()
            };

            _dataReceivedEvent = new ManualResetEventSlim();
            _tokenSource = new CancellationTokenSource();
            _queue = new ConcurrentQueue<SentryQueueItem>();
            _failedQueue = new ConcurrentQueue<SentryQueueItem>();

            // Due time 0 fires the retry callback at once, then every 30000 ms (30 seconds).
            _sendTasksSendTimer = new Timer(OnSendTasksTimer, null, 0, 30000);

            Task.Factory.StartNew(StartTasksHandler, _tokenSource.Token, TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }        

        /// <summary>
        /// Called after each successful send and after a restore, so the backup folder disappears
        /// once no unsent packets remain.
        /// </summary>
        private void DeleteEmptyBackupFolder()
        {
				var folder = _backupLocation;

				if (folder == null)
					return;

				var dir = new DirectoryInfo(folder);

				if (dir.Exists && !dir.EnumerateFiles().Any())
					IOHelper.SafeDelete(dir.FullName);
        }

        /// <summary>
        /// Worker loop: drains the main queue, parks failures in _failedQueue, then waits for the
        /// next enqueue or for cancellation.
        /// </summary>
        private void StartTasksHandler()
        {
            while (true)
            {
                if (!_queue.IsEmpty)
                {
                    // Failures are collected and moved after the drain, so they go to the failed
                    // queue in a batch.
                    var failedQueue = new List<SentryQueueItem>();

                    while (_queue.TryDequeue(out var item))
                    {
                        var eventId = SendJsonPacket(item);

                        if (eventId != null)
                            continue;

                        failedQueue.Add(item);
                    }

                    foreach (var item in failedQueue)
                        _failedQueue.Enqueue(item);
                }

                try
                {
                    // Reset comes before the emptiness check: an item enqueued after the reset
                    // either shows up in the check or sets the event again, so no wakeup is lost.
                    _dataReceivedEvent.Reset();

                    if (_queue.IsEmpty)
                    {
                        IsEmpty = true;
                        // Wait throws OperationCanceledException once Dispose cancels the token,
                        // which ends the loop below.
                        _dataReceivedEvent.Wait(_tokenSource.Token);
                    }
                        
                    IsEmpty = false;
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Maps log levels to Sentry levels; any level other than Error, Warn and Info is sent as
        /// Debug.
        /// </summary>
        private static ErrorLevel GetErrorLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error:
                    return ErrorLevel.Error;
                case LogLevel.Warn:
                    return ErrorLevel.Warning;
                case LogLevel.Info:
                    return ErrorLevel.Info;
                default:
                    return ErrorLevel.Debug;
            }
        }

        /// <summary>
        /// The argument must be a SentryMessage, or the cast throws InvalidCastException.
        /// </summary>
        private static SentryEvent CreateSentryEvent(object obj)
        {
            var msg = (SentryMessage)obj;
            var level = GetErrorLevel(msg.Level);
            var sentryEvent = new SentryEvent(msg.Exception)
            {
                Message = msg.Message,
                Level = level
            };

            if (msg.Fingerprint != null)
            {
                foreach (var item in msg.Fingerprint)
                    sentryEvent.Fingerprint.Add(item);
            }

            // Extra is assigned by reference, so the keys added in EnqueueSentryMessage reach the
            // event.
            sentryEvent.Extra = msg.Extra;

            return sentryEvent;
        }

        /// <summary>
        /// Shared by the worker and the timer. A non-null event id counts as delivered.
        /// </summary>
        private string SendJsonPacket(SentryQueueItem item)
        {
            var eventId = _client.SendJsonPacket(item.GetJsonPacket());

            var msg = item.GetSentryMessage();

            // The event id is written back to the caller's message, and is null when sending
            // failed.
            if (msg != null)
                msg.EventId = eventId;

            if (eventId == null)
                return null;

            // The backup file is deleted only after delivery, so an unsent packet survives a
            // restart.
            IOHelper.SafeDelete(item.GetFilePath());
            DeleteEmptyBackupFolder();

            return eventId;
        }

        public static Contexts GetContexts()
        {
            // Builds a throwaway event with an empty message only to return the contexts
            // SharpRaven fills in for it.
            return new SentryEvent(new SharpRaven.Data.SentryMessage("")).Contexts;
        }

        public void EnqueueLogEntry(LogEntry entry, Dictionary<string,string> extra = null)
        {
            PrepareAndQueueSentryMessage(null, entry.Message, entry.Level, extra);
        }

        public void EnqueueException(Exception e, string message = null, Dictionary<string,string> extra = null, IList<string> fingerprint = null)
        {
            PrepareAndQueueSentryMessage(e, message, LogLevel.Error, extra, fingerprint);
        }

        public void EnqueueSentryMessage(SentryMessage msg)
        {
            // The argument name passed is "Message" rather than "msg".
            if (msg == null)
                throw new ArgumentNullException("Message");

            // Diagnostic extras (version, memory, cultures, user settings) are added only to
            // exception reports; plain log entries keep just the caller's extras.
            if (msg.Exception != null)
            {
                if (msg.Extra == null)
                    msg.Extra = new Dictionary<string, string>();

                // These keys overwrite any caller-supplied values with the same names.
                msg.Extra["VersionName"] = GlobalConfig.Get("VersionName");
                msg.Extra["ClientMemory"] = GetMemoryUsage(GlobalConfig.Get("ClientProcessName").Replace(".exe", ""));
                msg.Extra["ServiceMemory"] = GetMemoryUsage(GlobalConfig.Get("ServiceProcessName").Replace(".exe", ""));
                msg.Extra["CultureName"] = CultureInfo.CurrentCulture.Name;
                msg.Extra["CurrentUICulture"] = CultureInfo.CurrentUICulture.Name;
                msg.Extra["InstalledUICulture"] = CultureInfo.InstalledUICulture.Name;
                msg.Extra["UserSettings"] = GetPublicUserSettings();
            }

            var item = new SentryQueueItem();
            item.SetSentryMessage(msg);
            // The packet is built now, at enqueue time, so the file on disk and the later send use
            // the same content and event id.
            item.SetJsonPacket(_client.ConvertSentryEventToJsonPacket(CreateSentryEvent(msg)));

            var folder = _backupLocation;

            if (folder != null)
            {
                var dir = new DirectoryInfo(folder);

                if (!dir.Exists)
                    dir.Create();

                // Each backup file gets a fresh GUID in "N" format (32 hex digits, no hyphens)
                // with no extension.
                item.SetFilePath(Path.Combine(folder, Guid.NewGuid().ToString("N")));

                // The packet is written before it is queued, so a crash after this point still
                // leaves it for InitBackupFolder.
                JsonHelper.SerializeToFile(item.GetJsonPacket(), item.GetFilePath());
            }

            _queue.Enqueue(item);
            // Wakes the worker if it is waiting in StartTasksHandler.
            _dataReceivedEvent.Set();
        }

        private static string GetMemoryUsage(string instanceName)
        {
            try
            {
                using (var counter = new PerformanceCounter("Computer", "Available MBytes", instanceName))
                {
                    var memory = Convert.ToInt32(counter.NextValue() / 1048576);
                    return memory.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing counter or instance, gives "Unknown" instead of
                // breaking the report.
                return "Unknown";
            }
        }

        /// <summary>
        /// Returns the callback's text, or "Unknown" when no callback is set, it returns null, or
        /// it throws.
        /// </summary>
        private string GetPublicUserSettings()
        {
            string result;
            try
            {
                var detail = OnGetUserSettings?.Invoke();

                if (detail == null)
                    return "Unknown";

                result = detail;
            }
            catch (Exception)
            {
                result = "Unknown";
            }

            return result;
        }

        public void PrepareAndQueueSentryMessage(Exception e, string message, LogLevel level, Dictionary<string,string> extra = null,
            IList<string> fingerprint = null)
        {
            var msg = new SentryMessage
            {
                Exception = e,
                Message = message,
                Level = level,
                Extra = extra,
                Fingerprint = fingerprint
            };

            EnqueueSentryMessage(msg);
        }

        #region Dispose pattern

        /// <summary>
        /// Set and then Cancel so a waiting worker wakes and leaves its loop; a later touch of the
        /// disposed event raises ObjectDisposedException, which the worker also treats as a signal
        /// to stop.
        /// </summary>
        public void Dispose()
        {
            _dataReceivedEvent.Set();
            _tokenSource.Cancel();

            _dataReceivedEvent.Dispose();
            _tokenSource.Dispose();

            _sendTasksSendTimer.Dispose();

            _me = null;
        }

        #endregion

        #region Timer

        private void OnSendTasksTimer(object state)
        {
            // The bool check-then-set is not atomic, but it stops a slow retry pass from
            // overlapping the next tick.
            if (_isResending)
                return;

            _isResending = true;

            try
            {
                ProcessFailedQueue();
            }
            finally
            {
                _isResending = false;
            }
        }

        /// <summary>
        /// Stops at the first failure and puts that item back at the end of the queue, so a pass
        /// with no connection makes one attempt instead of looping.
        /// </summary>
        private void ProcessFailedQueue()
        {
            while (!_failedQueue.IsEmpty)
            {
                if (!_failedQueue.TryDequeue(out var item))
                    continue;

                var result = SendJsonPacket(item);

                if (result != null)
                    continue;

                // The item goes to the back, so the next pass begins with a different item.
                _failedQueue.Enqueue(item);
                return;
            }
        }
        #endregion

        private partial class CalmeDorRavenClient : RavenClient
        {
            private static readonly JsonPacketFactory Factory = new JsonPacketFactory();

            public CalmeDorRavenClient(string dsn)
                : base(dsn)
            {
            }

            /// <summary>
            /// Uses the DSN's project id, the same one the client sends to.
            /// </summary>
            public JsonPacket ConvertSentryEventToJsonPacket(SentryEvent evt)
            {
                if (evt == null)
                    throw new ArgumentNullException(nameof(evt));

                return Factory.Create(CurrentDsn.ProjectID, evt);
            }

            public string SendJsonPacket(JsonPacket packet)
            {
                if (packet == null)
                    throw new ArgumentNullException(nameof(packet));

                return Send(packet);
            }

            /// <summary>
            /// Applies the BeforeSend hook, stamps the OS architecture into the device context,
            /// then sends; any exception goes to HandleException rather than to the caller.
            /// </summary>
            protected override string Send(JsonPacket packet)
            {
                Requester requester = null;

                try
                {
                    requester = new Requester(packet, this);

                    if (BeforeSend != null)
                        requester = BeforeSend(requester);

                    var device = requester.Packet.Contexts.Device;
                    device.Architecture = RuntimeInformation.OSArchitecture.ToString();

                    return requester.Request();
                }
                catch (Exception ex)
                {
                    return HandleException(ex, requester);
                }
            }

            private string HandleException(Exception ex, Requester requester)
            {
                var webExc = ex as WebException;

                if (webExc != null && webExc.Status == WebExceptionStatus.ProtocolError)
                {
                    // A 403 response returns the packet's own event id, so the item counts as
                    // delivered and its backup file is deleted instead of being retried.
                    if (((HttpWebResponse)webExc.Response).StatusCode == HttpStatusCode.Forbidden)
                        return requester.Packet.EventID;
                }

                // Every other error returns null, which puts the item in the retry path.
                return null;
            }
        }

        /// <summary>
        /// Read-only converter: it rebuilds SharpRaven's message type (not the SentryMessage used
        /// elsewhere in this class) from its "Message" string through a cast; writing throws.
        /// </summary>
        private class SentryMessageConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                var value = JObject.Load(reader);
                return (SharpRaven.Data.SentryMessage)(string)value["Message"];
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(SharpRaven.Data.SentryMessage);
            }
        }

        /// <summary>
        /// A packet, its backup file path (null when no backup folder is set) and its source
        /// message (null for items restored from disk).
        /// </summary>
        private class SentryQueueItem
        {
            private JsonPacket _items;
            private string _filePath;
            private SentryMessage _msg;

            public JsonPacket GetJsonPacket()
            {
                return _items;
            }

            public void SetJsonPacket(JsonPacket value)
            {
                _items = value;
            }

            public string GetFilePath()
            {
                return _filePath;
            }

            public void SetFilePath(string value)
            {
                _filePath = value;
            }

            public SentryMessage GetSentryMessage()
            {
                return _msg;
            }

            public void SetSentryMessage(SentryMessage value)
            {
                _msg = value;
            }
        }
    }
}
