/*
 * Collects a support report in the background and sends it as a support ticket.
 * RunDiagnosticsAsync starts CollectSupportData on the thread pool. CollectSupportData builds a
 * list of steps that all write into one shared ReportWriter: system information; then one network
 * test per supported protocol after the first, when advanced diagnostics are requested; then log
 * and command output; and last the ticket send, which uploads every collected entry. Steps run one
 * after another, and each gets a slice of overall progress in proportion to its weight. The log
 * step reads the network steps' Failed flags only when it runs, so it has to stay after them in
 * the list.
 */
using AppServices;
using AsyncExtensions;
using ConnectionEvents;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Sentry;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using Calmedor.Services;
using Networking;
using NetworkTools;
using Newtonsoft.Json.Linq;
using SupportRequests;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace z7KWKo63ZrGCItNLmSq
{
    internal partial class SupportDataCollector : AppServiceBase
    {
        /// <summary>
        /// Both properties look the value up on the app host on every access instead of keeping it.
        /// </summary>
        private ConnectManager ConnectManager
        {
            get
            {
                return GetAppHost().ConnectManager;
            }
        }

        private SettingsHolder AppSettings
        {
            get
            {
                return GetAppHost().AppSettings;
            }
        }

        /// <summary>
        /// The argument checks run before Task.Run, so a null argument throws straight to the
        /// caller instead of faulting the returned task. The token also goes to Task.Run, so a
        /// token that is already cancelled keeps the collection from starting at all.
        /// </summary>
        public Task RunDiagnosticsAsync(SupportRequest request, CancellationToken token, IProgressReporter progress)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }

            // The continuation logs every exception; the returned task still ends as the
            // collection did (cancelled, faulted or done), so callers can report a failed send.
            return Task.Run(() => CollectSupportData(request, token, progress), token).ContinueWithTask(task =>
            {
                // Cancellation is only written to the debug log; nothing is queued to Sentry.
                if (task.IsCanceled)
                {
                    GetLogger().Debug("coredump cancel");
                }
                else
                {
                    if (task.IsFaulted)
                    {
                        task.Exception.Handle(exception =>
                        {
                            GetLogger().Error("something went wrong. error while collecting support data", exception);
                            // Handle returns true for every inner exception, so all of them count
                            // as handled. A DiagnosticsException marks an expected failure, such
                            // as a rejected ticket, and is only logged; any other exception is
                            // also queued to Sentry.
                            if (!(exception is DiagnosticsException))
                            {
                                SentryLogger.Me.EnqueueException(exception, "something went wrong. error while collecting support data", null, null);
                            }

                            return true;
                        });
                    }
                }
            });
        }

        private void CollectSupportData(SupportRequest request, CancellationToken token, IProgressReporter progress)
        {
            GetLogger().Debug("coredump data");
            // The order of this list is the run order. The ticket step must come last, because it
            // sends report.Entries as filled by every earlier step.
            List<IDiagnosticStep> steps = new List<IDiagnosticStep>();
            ReportWriter report = new ReportWriter(GetLogger());
            steps.Add(new SystemInfoStep(AppSettings, report));
            if (request.AdvancedDiagnostics)
            {
                // Skip(1) leaves out the first protocol that GetSupportedProtocols returns; each
                // remaining protocol gets its own connect-and-measure step of weight 10.
                foreach (VpnProtocol protocol in ConnectManager.GetSupportedProtocols().Skip(1))
                {
                    steps.Add(new NetworkDiagnosticsStep(report, protocol, GetAppHost(), GetLogger()));
                }
            }

            // Both lambdas are evaluated inside the log step's Run, after the network steps have
            // finished, so they see the final Failed flags. Logs are gathered when IncludeLogs()
            // returns true or any network step failed. A failure also switches collection to the
            // larger LinesOnFailure limits.
            steps.Add(new LogCollectionStep(
                report,
                GetLogger(),
                () => request.IncludeLogs() || steps.OfType<NetworkDiagnosticsStep>().Any(step => step.Failed),
                () => steps.OfType<NetworkDiagnosticsStep>().Any(step => step.Failed),
                GetAppHost().GetLogDirectory()));
            steps.Add(new SupportTicketStep(GetAppHost(), request, report));
            // Example with two network steps: the weights 0 + 10 + 10 + 2 + 1 = 23 give truncated
            // shares of 0, 43, 43, 8 and 4, so the position after each step is 0, 43, 86, 94 and
            // 98. Without advanced diagnostics, the weights 0 + 2 + 1 give shares of 0, 66 and 33,
            // ending at 99. The log and ticket steps are always added, so totalWeight is at least
            // 3 and the division never sees zero.
            int totalWeight = steps.Sum(step => step.Weight);
            int position = 0;
            foreach (IDiagnosticStep step in steps)
            {
                progress.ProgressChanged(position, null);
                int share = (int)(step.Weight * 100.0 / totalWeight);
                // The scaler maps a step's own 0 to 100 onto position through position + share. A
                // zero-weight step gets an empty range, so all of its reports land on the same
                // value.
                ProgressScaler scaled = new ProgressScaler(position, position + share, progress);
                // Cancellation is checked only between steps; a step that is already running has
                // to watch the token itself.
                token.ThrowIfCancellationRequested();
                step.Run(token, scaled);
                position += share;
                progress.ProgressChanged(position, null);
            }

            GetLogger().Debug("coredump data done");
        }

        /// <summary>
        /// The file is opened with FileShare.ReadWrite, so a log that another writer still holds
        /// open can be read. Every line goes into the queue in file order; the caller sizes the
        /// queue from Lines or LinesOnFailure.
        /// </summary>
        private static void ReadTail(string path, FixedSizedQueue<string> lines)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    // Peek returns -1 at the end of the stream, so ReadLine is never called past
                    // the end and no null line is queued.
                    while (reader.Peek() != -1)
                    {
                        lines.Enqueue(reader.ReadLine());
                    }
                }
            }
        }

        /// <summary>
        /// Each entry is read by LogCollectionStep.CollectLogFile. SearchPattern filters files in
        /// the log directory, Lines applies normally, LinesOnFailure applies when any network step
        /// failed, and Name becomes the report key. The iterator builds new objects on every
        /// enumeration, and Run enumerates it twice.
        /// </summary>
        private static IEnumerable<LogFile> GetLogFiles()
        {
            yield return new LogFile
            {
                Name = "fatal.log",
                SearchPattern = ".",
                Lines = 3000,
                LinesOnFailure = 10000
            };
            yield return new LogFile
            {
                Name = "openvpn.log",
                SearchPattern = "/var/log/openvpn/openvpn.log",
                Lines = 500,
                LinesOnFailure = 500
            };
        }

        /// <summary>
        /// LogCollectionStep.RunCommand runs each command once and stores its output under the
        /// command's FileName.
        /// </summary>
        private static IEnumerable<ProcessCommand> GetCommands()
        {
            yield return new ProcessCommand
            {
                FileName = "AboutWindow_wm_ping_Click",
                Arguments = "8.8.8.8"
            };
            yield return new ProcessCommand
            {
                FileName = "AboutWindow_wm_tracert_Click",
                Arguments = "127.0.0.1"
            };
            yield return new ProcessCommand
            {
                FileName = "diagnostic-command",
                Arguments = string.Empty
            };
        }

        /// <summary>
        /// Weight sets the step's share of overall progress. Run receives a reporter that is
        /// already scaled to that share, so it reports on its own 0 to 100 scale.
        /// </summary>
        private interface IDiagnosticStep
        {
            int Weight { get; }

            void Run(CancellationToken token, IProgressReporter progress);
        }

        /// <summary>
        /// All steps share one instance. Log tasks add entries from several threads at once, which
        /// the ConcurrentDictionary allows.
        /// </summary>
        private sealed class ReportWriter
        {
            private readonly ILogger logger;

            private readonly ConcurrentDictionary<string, string> entries;

            public ReportWriter(ILogger logger)
            {
                entries = new ConcurrentDictionary<string, string>();
                this.logger = logger;
            }

            public void Add(string key, string value, bool logValue = false)
            {
                // Values are stored as Base64 of their UTF-8 bytes, while the optional debug log
                // gets the plain text. Writing the same key again replaces the earlier value. A
                // null value makes GetBytes throw ArgumentNullException.
                entries[key] = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                if (!logValue)
                {
                    return;
                }

                logger.Debug("log data " + key + ": " + Environment.NewLine + value);
            }

            /// <summary>
            /// Returns the live dictionary itself, so entries added later also show up in it.
            /// </summary>
            public IDictionary<string, string> Entries
            {
                get
                {
                    return entries;
                }
            }
        }

        /// <summary>
        /// Maps a child step's 0 to 100 onto the range from start to end of the parent reporter.
        /// </summary>
        private sealed class ProgressScaler : IProgressReporter
        {
            private readonly int start;

            private readonly int end;

            private readonly IProgressReporter inner;

            public ProgressScaler(int start, int end, IProgressReporter inner)
            {
                this.start = start;
                this.end = end;
                this.inner = inner;
            }

            public void ProgressChanged(int percent, string text)
            {
                // Example: start 43, end 86 and percent 40 give 43 + 43 * 0.4 = 60.2, which the
                // cast truncates to 60. Percent 100 gives exactly end.
                int scaled = (int)(start + (end - start) * (percent / 100d));
                inner.ProgressChanged(scaled, text);
            }
        }

        private sealed partial class SystemInfoStep : IDiagnosticStep
        {
            private readonly SettingsHolder settings;

            private readonly ReportWriter report;

            /// <summary>
            /// With zero weight this step takes no share of the progress bar.
            /// </summary>
            public int Weight
            {
                get
                {
                    return 0;
                }
            }

            public void Run(CancellationToken token, IProgressReporter progress)
            {
                StringBuilder text = new StringBuilder();
                // Each entry becomes a "key: value" line in the single "calmedor-version" report
                // entry.
                Action<string, string> append = (key, value) => text.AppendLine(key + ": " + value);
                var contexts = SentryLogger.GetContexts();
                append("IsApp", contexts.App.Version);
                append("OS", contexts.OperatingSystem.RawDescription);
                append("Rawer", contexts.Runtime.RawDescription);
                append("Arch", RuntimeInformation.OSArchitecture.ToString());
                append("BindVpn", settings.GetBindVpnState());
                // Because logValue is true, the plain text is also written to the debug log.
                report.Add("calmedor-version", text.ToString(), true);
            }
        }

        /// <summary>
        /// Runs one protocol's test. It connects through ConnectManager with that protocol and with
        /// settings overridden, asks the diagnostics service for whois, traceroute and ping,
        /// measures upload and download over raw TCP, and then stores the results. Failed tells
        /// LogCollectionStep that the connection or the service was unavailable.
        /// </summary>
        private sealed class NetworkDiagnosticsStep : IDiagnosticStep
        {
            private readonly ReportWriter report;

            private readonly VpnProtocol protocol;

            private readonly AppHost host;

            private readonly ILogger logger;

            /// <summary>
            /// Created new at the start of each Run and set by OnConnectionStateChanged once the
            /// connection settles as Connected or Disconnected.
            /// </summary>
            private ManualResetEventSlim connectionChanged;

            public NetworkDiagnosticsStep(ReportWriter report, VpnProtocol protocol, AppHost host, ILogger logger)
            {
                this.report = report;
                this.protocol = protocol;
                this.host = host;
                this.logger = logger;
            }

            private ConnectManager ConnectManager
            {
                get
                {
                    return host.ConnectManager;
                }
            }

            private NetworkInfoMonitor NetworkInfoMonitor
            {
                get
                {
                    return host.GetNetworkInfoMonitor();
                }
            }

            private DiagnosticsClient DiagnosticsClient
            {
                get
                {
                    return host.GetDiagnosticsClient();
                }
            }

            public int Weight
            {
                get
                {
                    return 10;
                }
            }

            /// <summary>
            /// Set only on the two early returns in Run; if Run throws, Failed stays false.
            /// </summary>
            public bool Failed { get; private set; }

            public void Run(CancellationToken token, IProgressReporter progress)
            {
                connectionChanged = new ManualResetEventSlim();
                Settings settings = host.AppSettings.Settings;
                // The finally block restores this snapshot, taken before any change, so the
                // earlier settings come back however Run ends.
                var snapshot = settings.CreateSnapshot();
                try
                {
                    ConnectManager.SetDiagnosticMode(true);
                    // The handler is attached before Connect, so the Connected or Disconnected
                    // change that Run waits for can't be missed.
                    ConnectManager.ConnectionStateChanged += OnConnectionStateChanged;
                    ConnectManager.SetAutoReconnect(false);
                    string prefix = string.Format("{0}: ", protocol);
                    progress.ProgressChanged(0, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsConnectingToVPN?.ToString());
                    settings.BindVpn = false;
                    settings.LimitConnectionToVpn = false;
                    settings.UseFallback = false;
                    // Pushes the overridden settings to the service before connecting; the finally
                    // block calls it again after restoring them.
                    host.ApplyServiceInterfaceSettings();
                    NetworkInfo network = NetworkInfoMonitor.Current;
                    // The settings above are overridden before this connect and restored in the
                    // finally block.
                    ConnectManager.Connect(network.Ip, network.Exit?.Ip, protocol, false, 0, null);
                    // Blocks until the handler fires. Cancelling throws
                    // OperationCanceledException, and the finally block still disconnects and
                    // restores the settings.
                    connectionChanged.Wait(token);
                    if (ConnectManager.GetState() == ConnectionState.Disconnected)
                    {
                        Failed = true;
                        logger.Warn("diagnostics connection failed");
                        return;
                    }

                    // WaitOne waits up to 500 ms and returns early on cancellation without
                    // throwing; the readiness check runs either way.
                    token.WaitHandle.WaitOne(500);
                    if (!DiagnosticsClient.IsReady())
                    {
                        Failed = true;
                        logger.Warn("diagnostics service not available");
                        return;
                    }

                    // The progress points 0, 10, 20, 30, 40, 65 and 90 are on this step's own
                    // scale; the ProgressScaler fits them into the step's share.
                    progress.ProgressChanged(10, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsWhoisLookup?.ToString());
                    DiagnosticsClient.Whois();
                    token.ThrowIfCancellationRequested();
                    progress.ProgressChanged(20, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsTraceroute?.ToString());
                    DiagnosticsClient.Traceroute();
                    token.ThrowIfCancellationRequested();
                    progress.ProgressChanged(30, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsPing?.ToString());
                    DiagnosticsClient.Ping();
                    token.ThrowIfCancellationRequested();
                    progress.ProgressChanged(40, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsUploadSpeed?.ToString());
                    MeasureSpeed(true, token);
                    progress.ProgressChanged(65, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsDownloadSpeed?.ToString());
                    // downloadSpeed is in bytes per one-second sampling interval, as MeasureSpeed
                    // computes it.
                    float downloadSpeed = MeasureSpeed(false, token);
                    progress.ProgressChanged(90, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsCollectResults?.ToString());
                    string results = null;
                    // Tries up to three times, pausing one second after each of the first two, so
                    // the wait is at most about two seconds. If every try returns null, the
                    // fallback text below is used.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        results = DiagnosticsClient.GetResults();
                        if (results != null)
                        {
                            break;
                        }

                        if (attempt != 2)
                        {
                            token.WaitHandle.WaitOne(1000);
                            token.ThrowIfCancellationRequested();
                        }
                    }

                    if (results == null)
                    {
                        results = "no diagnostics results";
                        logger.Warn(results);
                    }
                    else
                    {
                        // Parse throws on text that isn't a JSON object, and that exception ends
                        // the whole collection through the fault path in RunDiagnosticsAsync.
                        JObject json = JObject.Parse(results);
                        JToken whois = json["whois"];
                        if (whois != null)
                        {
                            // whois is moved out of the JSON into its own report entry keyed by
                            // protocol, so the diagnostics entry no longer carries it.
                            json.Remove("whois");
                            report.Add(string.Format("whois-{0}", protocol), whois.ToObject<string>(), true);
                        }

                        JArray entries = json["results"] as JArray;
                        if (entries != null)
                        {
                            // upload_speed is the sum the service reports across its "upload"
                            // entries. Example: upload entries with speeds 1.5 and 2, plus one
                            // download entry, give 3.5.
                            float uploadSpeed = entries
                                .Where(entry => Convert.ToString(entry["type"]) == "upload")
                                .Select(entry => Convert.ToSingle(entry["speed"]))
                                .Sum();
                            json.Add("upload_speed", JToken.FromObject(uploadSpeed));
                        }

                        json.Add("download_speed", JToken.FromObject(downloadSpeed));
                        results = json.ToString();
                    }

                    // The report gets either the rewritten JSON or the fallback text, keyed by
                    // protocol.
                    report.Add(string.Format("diagnostics-{0}", protocol), results, true);
                }
                finally
                {
                    // Cleanup runs after success, an early return, cancellation or an error. It
                    // detaches the handler, disconnects, turns diagnostic mode off and
                    // auto-reconnect on, restores and reapplies the settings, and then pauses up
                    // to 500 ms before the next step.
                    ConnectManager.ConnectionStateChanged -= OnConnectionStateChanged;
                    ConnectManager.Disconnect(false);
                    ConnectManager.SetDiagnosticMode(false);
                    ConnectManager.SetAutoReconnect(true);
                    settings.RestoreSnapshot(snapshot);
                    host.ApplyServiceInterfaceSettings();
                    token.WaitHandle.WaitOne(500);
                }
            }

            private void OnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
            {
                // Intermediate states are ignored; only Connected or Disconnected releases the
                // wait in Run.
                if (e.GetState() == ConnectionState.Connected || e.GetState() == ConnectionState.Disconnected)
                {
                    connectionChanged.Set();
                }
            }

            /// <summary>
            /// Works in three phases. First, ten tasks fetch ports from the diagnostics client.
            /// Next, ten TCP connections move data while a sampler records the running byte total
            /// once a second. Last, the samples are searched for the point where throughput drops.
            /// Returns bytes per sampling interval, or 0 when no drop is found.
            /// </summary>
            private float MeasureSpeed(bool upload, CancellationToken token)
            {
                Func<int?> portProvider = upload
                    ? new Func<int?>(DiagnosticsClient.Upstream)
                    : new Func<int?>(DiagnosticsClient.Downstream);
                string label = upload ? "upload" : "download";
                Func<Socket, int> bufferSize;
                Func<Socket, byte[], int> transfer;
                if (upload)
                {
                    bufferSize = connection => connection.SendBufferSize;
                    transfer = (connection, data) => connection.Send(data);
                }
                else
                {
                    bufferSize = connection => connection.ReceiveBufferSize;
                    transfer = (connection, data) => connection.Receive(data);
                }

                List<long> samples = new List<long>();
                Task[] tasks = new Task[10];
                int?[] ports = new int?[10];
                for (int index = 0; index < 10; index++)
                {
                    int slot = index;
                    tasks[index] = Task.Run(() =>
                    {
                        // Each slot asks for a port up to three times, 500 ms apart. After three
                        // nulls the slot stays null, and its connection is skipped later.
                        for (int attempt = 0; attempt < 3; attempt++)
                        {
                            int? port = portProvider();
                            if (port.HasValue)
                            {
                                ports[slot] = port;
                                return;
                            }

                            Thread.Sleep(500);
                        }
                    }, token);
                }

                // All port lookups finish before any transfer starts; cancellation throws here.
                Task.WaitAll(tasks, token);
                ManualResetEventSlim stopSampling = new ManualResetEventSlim();
                long totalBytes = 0L;
                // The sampler waits up to a second, then records the cumulative total. Once
                // stopSampling is set, WaitOne returns at once, one last sample is added and the
                // loop ends.
                Task.Run(() =>
                {
                    while (!stopSampling.IsSet)
                    {
                        stopSampling.WaitHandle.WaitOne(1000);
                        samples.Add(Interlocked.Read(ref totalBytes));
                    }
                }, token);
                for (int index = 0; index < 10; index++)
                {
                    int slot = index;
                    tasks[index] = Task.Run(() =>
                    {
                        int? port = ports[slot];
                        if (!port.HasValue)
                        {
                            logger.Debug(label + ": no port");
                            return;
                        }

                        using (TcpClient client = new TcpClient())
                        {
                            Socket socket;
                            try
                            {
                                client.Connect(DiagnosticsClient.GetServerAddress(), port.Value);
                                socket = client.Client;
                                logger.Debug(string.Format("{0}: connected to port {1}", label, port.Value));
                            }
                            catch (Exception)
                            {
                                logger.Debug(string.Format("{0}: failed to connect to port {1}", label, port.Value));
                                return;
                            }

                            // The buffer matches the socket's own send or receive buffer size; for
                            // upload, its zero bytes are what gets sent.
                            byte[] buffer = new byte[bufferSize(socket)];
                            int transferred = 0;
                            // The one-second timeouts make a stalled Send or Receive throw, and
                            // the empty catch below turns that into the end of this connection's
                            // transfer.
                            socket.ReceiveTimeout = 1000;
                            socket.SendTimeout = 1000;
                            Stopwatch stopwatch = Stopwatch.StartNew();
                            int chunks = 0;
                            try
                            {
                                // Loops until the peer closes (a transfer of 0), the socket drops,
                                // or a timeout or error throws. Each chunk is added to the shared
                                // total with Interlocked, so the sampler reads a whole value.
                                while (socket.Connected)
                                {
                                    int count = transfer(socket, buffer);
                                    if (count == 0)
                                    {
                                        break;
                                    }

                                    chunks++;
                                    transferred += count;
                                    Interlocked.Add(ref totalBytes, count);
                                }
                            }
                            catch (Exception)
                            {
                            }

                            logger.Debug(string.Format("{0}: port {1}, {2} bytes in {3} ms, {4} chunks", label, port.Value, transferred, stopwatch.ElapsedMilliseconds, chunks));
                        }
                    }, token);
                }

                try
                {
                    // The finally stops the sampler even when cancellation makes WaitAll throw.
                    Task.WaitAll(tasks, token);
                }
                finally
                {
                    stopSampling.Set();
                }

                // Example with samples 0, 150000, 320000, 500000 and 510000: the growths are
                // 150000, 170000, 180000 and 10000. Each growth that is larger than, or within
                // 1024 bytes of, the one before is kept and becomes the next comparison value.
                // 10000 + 1024 is below 180000, so startIndex becomes 3, the sample where the drop
                // begins.
                long maxDelta = 0L;
                int startIndex = -1;
                for (int index = 1; index < samples.Count; index++)
                {
                    long delta = samples[index] - samples[index - 1];
                    if (delta + 1024L >= maxDelta)
                    {
                        maxDelta = delta;
                    }
                    else
                    {
                        startIndex = index - 1;
                        break;
                    }
                }

                float speed = 0f;
                // startIndex stays -1 when no drop occurs and is 0 when the drop is in the first
                // interval; both cases give a speed of 0.
                if (startIndex > 0)
                {
                    // The result is in bytes per sampling interval: the growth up to startIndex,
                    // divided by startIndex. In the example this is
                    // (500000 - 0) / 3 = 166666.
                    speed = (samples[startIndex] - samples[0]) * 1f / startIndex;
                }

                return speed;
            }
        }

        /// <summary>
        /// Gathers log file tails and command output in parallel tasks, each adding its own report
        /// entry. Does nothing unless shouldCollect returns true when Run starts.
        /// </summary>
        private sealed class LogCollectionStep : IDiagnosticStep
        {
            private readonly ReportWriter report;

            private readonly ILogger logger;

            private readonly Func<bool> shouldCollect;

            private readonly Func<bool> useExtendedLogs;

            private readonly string logDirectory;

            public LogCollectionStep(ReportWriter report, ILogger logger, Func<bool> shouldCollect, Func<bool> useExtendedLogs, string logDirectory)
            {
                this.report = report;
                this.logger = logger;
                this.shouldCollect = shouldCollect;
                this.useExtendedLogs = useExtendedLogs;
                this.logDirectory = logDirectory;
            }

            public int Weight
            {
                get
                {
                    return 2;
                }
            }

            public void Run(CancellationToken token, IProgressReporter progress)
            {
                if (!shouldCollect())
                {
                    return;
                }

                progress.ProgressChanged(0, ResourceNames.UI_ContactSupportWindow_CollectingData.ToString());
                List<Task> tasks = new List<Task>();
                // total is 2 log files + 3 commands = 5, so each finished task moves progress by
                // 20: 20, 40, 60, 80, 100. Interlocked.Increment gives each task a distinct count
                // even when tasks finish together.
                int total = GetLogFiles().Count() + GetCommands().Count();
                int completed = 0;
                Action reportCompleted = () =>
                {
                    int done = Interlocked.Increment(ref completed);
                    progress.ProgressChanged((int)(done * 100d / total), null);
                };
                foreach (LogFile logFile in GetLogFiles())
                {
                    LogFile current = logFile;
                    tasks.Add(Task.Run(() =>
                    {
                        try
                        {
                            CollectLogFile(current);
                        }
                        finally
                        {
                            // Reporting in finally counts a task as done even when its work
                            // throws.
                            reportCompleted();
                        }
                    }, token));
                }

                foreach (ProcessCommand command in GetCommands())
                {
                    ProcessCommand current = command;
                    tasks.Add(Task.Run(() =>
                    {
                        try
                        {
                            RunCommand(current);
                        }
                        finally
                        {
                            reportCompleted();
                        }
                    }, token));
                }

                // WaitAll rethrows any task failure as an AggregateException and throws on
                // cancellation; either one ends the collection.
                Task.WaitAll(tasks.ToArray(), token);
            }

            private void CollectLogFile(LogFile logFile)
            {
                // Without a log directory, the current directory itself is searched; otherwise its
                // Logs subfolder is. A missing directory adds no report entry at all.
                DirectoryInfo directory = new DirectoryInfo(string.IsNullOrEmpty(logDirectory)
                    ? Environment.CurrentDirectory
                    : Path.Combine(logDirectory, "Logs"));
                if (!directory.Exists)
                {
                    return;
                }

                // useExtendedLogs is read here, after the network steps have run, so a network
                // failure raises the limit from Lines to LinesOnFailure.
                FixedSizedQueue<string> lines = new FixedSizedQueue<string>(useExtendedLogs() ? logFile.LinesOnFailure : logFile.Lines);
                try
                {
                    // Files are read oldest first by creation time into one queue, so lines from
                    // newer files come last. A failure partway through is logged, and the lines
                    // already read are still reported.
                    foreach (FileInfo file in directory.EnumerateFiles(logFile.SearchPattern).OrderBy(info => info.CreationTimeUtc))
                    {
                        ReadTail(file.FullName, lines);
                    }
                }
                catch (Exception exception)
                {
                    logger.Warn("failed to collect " + logFile.SearchPattern + ": " + exception.Message);
                }

                string text = string.Join(Environment.NewLine, lines);
                // logValue false keeps log contents out of the debug log.
                report.Add(logFile.Name, text, false);
            }

            private void RunCommand(ProcessCommand command)
            {
                // A start failure is only logged; the output is stored either way under FileName
                // plus "-output".
                ProcessStartOutput output = ProcessHelper.Start(command.FileName, command.Arguments, null);
                if (output.Exception != null)
                {
                    logger.Warn("failed to collect " + command.FileName + ": " + output.Exception.Message);
                }

                report.Add(command.FileName + "-output", output.Output, false);
            }
        }

        /// <summary>
        /// Sends the ticket with every report entry collected so far, which is why it must stay
        /// last among the steps.
        /// </summary>
        private sealed class SupportTicketStep : IDiagnosticStep
        {
            private readonly AppHost host;

            private readonly SupportRequest request;

            private readonly ReportWriter report;

            public SupportTicketStep(AppHost host, SupportRequest request, ReportWriter report)
            {
                this.host = host;
                this.request = request;
                this.report = report;
            }

            public int Weight
            {
                get
                {
                    return 1;
                }
            }

            public void Run(CancellationToken token, IProgressReporter progress)
            {
                string subject;
                progress.ProgressChanged(0, ResourceNames.UI_ContactSupportWindow_Sending.ToString());
                SupportTicketType type = request.TicketType;
                // Each known ticket type maps to a plain subject. Any other value throws
                // ArgumentOutOfRangeException, which RunDiagnosticsAsync logs and also queues to
                // Sentry, because it is not a DiagnosticsException.
                switch (type)
                {
                    case SupportTicketType.Issue:
                        subject = "Issue";
                        break;
                    case SupportTicketType.Crash:
                        subject = "Crash";
                        break;
                    case SupportTicketType.Question:
                        subject = "Question";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // A false return becomes a DiagnosticsException, which is logged but not queued to
                // Sentry.
                if (!((ReportingBase)host.GetReporting()).SendSupportTicket(request.Email, request.Message, subject, report.Entries, request.GetDetails(), host.AppSettings.Settings.Account.Username))
                {
                    throw new DiagnosticsException("Error while sending support ticket");
                }
            }
        }

        private sealed class ProcessCommand
        {
            public string FileName { get; set; }

            public string Arguments { get; set; }
        }

        /// <summary>
        /// Lines caps a normal log collection; LinesOnFailure is used instead when any network step
        /// failed.
        /// </summary>
        private sealed class LogFile
        {
            public int LinesOnFailure { get; set; }

            public int Lines { get; set; }

            public string SearchPattern { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// Marks expected failures that RunDiagnosticsAsync logs without sending to Sentry.
        /// </summary>
        private sealed class DiagnosticsException : Exception
        {
            public DiagnosticsException(string message)
                : base(message)
            {
            }
        }
    }
}
