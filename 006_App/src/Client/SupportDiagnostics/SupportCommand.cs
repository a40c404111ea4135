/*
 * Gathers diagnostics for a support ticket on a background task and submits them together with the
 * ticket. SendAsync validates its arguments and runs RunDiagnostics through Task.Run, with
 * OnSendCompleted as the continuation. RunDiagnostics builds an ordered list of steps: app info,
 * then one network test per available protocol except the first when the ticket asks for advanced
 * diagnostics, then log and process collection, then submission. Every step writes into one shared
 * DiagnosticsReport, so submission has to run last to send what the others added. Each step
 * reports 0–100 progress, and that is mapped into a slice of the overall bar sized by the step's
 * weight.
 */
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
using Newtonsoft.Json.Linq;
using App.ConnectionEvents;
using App.Diagnostics;
using App.Navigation.Context;
using App.Reporting;
using App.VpnClient;
using AppConfiguration;
using AsyncExtensions;
using Core.Services;
using Networks;
using ResourceLoader;
using SupportTickets;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Sentry;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using Calmedor.Services;

namespace Client.SupportDiagnostics
{
	internal class SupportCommand : LoggedServiceBase
	{
		public SupportCommand(IClientServices services) : base(services, nameof(SupportCommand))
		{
		}

		/// <summary>
		/// Both null checks run before any work starts, so bad arguments throw on the caller's
		/// thread. The context object carries the ticket, token and progress reporter into the
		/// background delegate and the continuation. If the token is already cancelled when
		/// Task.Run is called, the delegate never runs.
		/// </summary>
		public Task SendAsync(SupportTicket ticket, CancellationToken cancellationToken, IProgressReporter progress)
		{
			SendContext context = new SendContext();
			context.command = this;
			if (ticket == null)
			{
				throw new ArgumentNullException(StringResources.GetString(16112));
			}
			if (progress == null)
			{
				throw new ArgumentNullException(StringResources.GetString(14166));
			}
			context.ticket = ticket;
			context.cancellationToken = cancellationToken;
			context.progress = progress;
			return TaskContinuationExtensions.ContinueWithTask(Task.Run(new Action(context.RunCollection), context.cancellationToken), new Action<Task>(context.OnSendCompleted));
		}

		/// <summary>
		/// The total weight is always at least 3, because the log and submit steps are always
		/// added, so the division below never uses zero.
		/// </summary>
		private void RunDiagnostics(SupportTicket ticket, CancellationToken cancellationToken, IProgressReporter progress)
		{
			DiagnosticsPlan plan = new DiagnosticsPlan();
			plan.ticket = ticket;
			this.GetLogger().Debug(StringResources.GetString(16124));
			plan.steps = new List<IDiagnosticStep>();
			DiagnosticsReport report = new DiagnosticsReport(this.GetLogger());
			plan.steps.Add(new AppInfoStep(this.AppSettings, report));
			if (plan.ticket.AdvancedDiagnostics)
			{
				// Skip(1) leaves out the first protocol that GetAvailableProtocols returns.
				foreach (VpnProtocol protocol in this.ConnectManager.GetAvailableProtocols().Skip(1))
				{
					plan.steps.Add(new NetworkDiagnosticStep(report, protocol, this.GetAppContext(), this.GetLogger()));
				}
			}
			// The two predicates are delegates over the plan, so LogCollectionStep reads the
			// network steps' IsCancelled flags when it runs. Those steps come earlier in the list
			// and have finished by then.
			plan.steps.Add(new LogCollectionStep(report, this.GetLogger(), new Func<bool>(plan.HasPendingSteps), new Func<bool>(plan.HasRunnableSteps), this.GetAppContext().GetAppDataFolder()));
			plan.steps.Add(new TicketSubmitStep(this.GetAppContext(), plan.ticket, report));
			int totalWeight = plan.steps.Sum(new Func<IDiagnosticStep, int>(StepPredicates.Instance.StepWeight));
			int progressValue = 0;
			foreach (IDiagnosticStep step in plan.steps)
			{
				progress.ProgressChanged(progressValue, null);
				// The share is truncated. With two network steps the weights are 0+10+10+2+1=23
				// and the shares are 0, 43, 43, 8 and 4, so the bar stops at 98. Without advanced
				// diagnostics the weights are 0+2+1 and the bar stops at 0+66+33=99.
				int share = (int)(step.Weight * 100.0 / totalWeight);
				ScaledProgress stepProgress = new ScaledProgress(progressValue, progressValue + share, progress);
				// A cancellation between steps throws OperationCanceledException here, before the
				// next step starts. Because it carries the same token, the Task.Run task ends in
				// the Canceled state and not Faulted.
				cancellationToken.ThrowIfCancellationRequested();
				step.Run(cancellationToken, stepProgress);
				progressValue += share;
				progress.ProgressChanged(progressValue, null);
			}
			this.GetLogger().Debug(StringResources.GetString(16166));
		}

		/// <summary>
		/// FileShare.ReadWrite lets this open files that another writer still holds open. Lines are
		/// read until Peek reports the end of the stream, and each one goes into the caller's
		/// queue, whose capacity the caller sets.
		/// </summary>
		private static void ReadLinesInto(object path, FixedSizedQueue<string> lines)
		{
			using (FileStream fileStream = new FileStream((string)path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader streamReader = new StreamReader(fileStream))
				{
					while (streamReader.Peek() != -1)
					{
						lines.Enqueue(streamReader.ReadLine());
					}
				}
			}
		}

		private IVpnClient ConnectManager
		{
			get
			{
				return this.GetAppContext().ConnectManager;
			}
		}

		private IAppConfiguration AppSettings
		{
			get
			{
				return this.GetAppContext().AppSettings;
			}
		}

		/// <summary>
		/// The iterator builds new objects on every enumeration. FileCollectionState uses Host as a
		/// file search pattern, Name as the report key, and Count or TimeoutMs as the line capacity
		/// of its queue.
		/// </summary>
		private static IEnumerable<PingTarget> GetPingTargets()
		{
			yield return new PingTarget
			{
				Name = StringResources.GetString(32014),
				Host = StringResources.GetString(6628),
				Count = 3000,
				TimeoutMs = 10000
			};
			yield return new PingTarget
			{
				Name = StringResources.GetString(32032),
				Host = StringResources.GetString(32064),
				Count = 500,
				TimeoutMs = 500
			};
			yield break;
		}

		/// <summary>
		/// Each spec is started through ProcessHelper.Start by ProcessRunState, and its output is
		/// stored under FileName plus a suffix.
		/// </summary>
		private static IEnumerable<ProcessSpec> GetProcessSpecs()
		{
			yield return new ProcessSpec
			{
				FileName = StringResources.GetString(32098),
				Arguments = StringResources.GetString(32118)
			};
			yield return new ProcessSpec
			{
				FileName = StringResources.GetString(32130),
				Arguments = StringResources.GetString(32148)
			};
			yield return new ProcessSpec
			{
				FileName = StringResources.GetString(32156),
				Arguments = StringResources.GetString(32170)
			};
			yield break;
		}

		/// <summary>
		/// Many tasks add entries at the same time, which is why the store is a
		/// ConcurrentDictionary. A repeated name overwrites the earlier entry.
		/// </summary>
		private class DiagnosticsReport
		{
			public DiagnosticsReport(ILogger logger)
			{
				this.logger = logger;
				this.entries = new ConcurrentDictionary<string, string>();
			}

			public void AddEntry(string name, string content, bool log = false)
			{
				// Content is stored as Base64 of its UTF-8 bytes. For example, "ab" becomes
				// "YWI=". Only when log is true does the plain text also go to the debug log.
				this.entries[name] = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
				if (log)
				{
					this.logger.Debug(StringResources.GetString(31166) + name + StringResources.GetString(31192) + Environment.NewLine + content);
				}
			}

			/// <summary>
			/// Returns the live dictionary and not a snapshot. TicketSubmitStep passes it on as it
			/// stands when submission runs.
			/// </summary>
			public IDictionary<string, string> Entries
			{
				get
				{
					return this.entries;
				}
			}

			private readonly ILogger logger;

			private readonly ConcurrentDictionary<string, string> entries;
		}

		/// <summary>
		/// Maps a step's 0–100 progress onto the range start..end of the outer reporter.
		/// </summary>
		private class ScaledProgress : IProgressReporter
		{
			public ScaledProgress(int start, int end, IProgressReporter inner)
			{
				this.start = start;
				this.end = end;
				this.inner = inner;
			}

			public void ProgressChanged(int percent, string text)
			{
				// Example: with start 43 and end 86, a step reporting 65 gives 43 + 43 × 0.65 =
				// 70.95, which truncates to 70.
				int scaled = (int)(this.start + (this.end - this.start) * (percent / 100.0));
				this.inner.ProgressChanged(scaled, text);
			}

			private readonly int start;

			private readonly int end;

			private readonly IProgressReporter inner;
		}

		/// <summary>
		/// Weight 0 means this step gets no share of the bar. It writes one logged entry of
		/// key/value lines built from the Sentry contexts, the OS architecture and the settings
		/// file path.
		/// </summary>
		private class AppInfoStep : IDiagnosticStep
		{
			public AppInfoStep(IAppConfiguration settings, DiagnosticsReport report)
			{
				this.settings = settings;
				this.report = report;
			}

			public int Weight
			{
				get
				{
					return 0;
				}
			}

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				InfoBuilder infoBuilder = new InfoBuilder();
				infoBuilder.report = new StringBuilder();
				Action<string, string> addLine = new Action<string, string>(infoBuilder.AddLine);
				SharpRaven.Data.Context.Contexts contexts = SentryLogger.GetContexts();
				addLine(StringResources.GetString(8152), contexts.App.Version);
				addLine(StringResources.GetString(31198), contexts.OperatingSystem.RawDescription);
				addLine(StringResources.GetString(31220), contexts.Runtime.RawDescription);
				addLine(StringResources.GetString(31238), RuntimeInformation.OSArchitecture.ToString());
				addLine(StringResources.GetString(31266), this.settings.GetFilePath());
				this.report.AddEntry(StringResources.GetString(31292), infoBuilder.report.ToString(), true);
			}

			private readonly IAppConfiguration settings;

			private readonly DiagnosticsReport report;

			private sealed class InfoBuilder
			{
				internal void AddLine(string key, string value)
				{
					this.report.AppendLine(key + StringResources.GetString(11368) + value);
				}

				public StringBuilder report;
			}
		}

		/// <summary>
		/// Connects over one protocol, runs the server probes and the speed tests, and records the
		/// probe JSON. All connection and settings changes are undone in the finally block.
		/// IsCancelled is set when the connection ends disconnected or the server is unreachable,
		/// and DiagnosticsPlan reads that flag later.
		/// </summary>
		private class NetworkDiagnosticStep : IDiagnosticStep
		{
			public NetworkDiagnosticStep(DiagnosticsReport report, VpnProtocol protocol, IClientServices services, ILogger logger)
			{
				this.report = report;
				this.protocol = protocol;
				this.services = services;
				this.logger = logger;
			}

			private IVpnClient ConnectManager
			{
				get
				{
					return this.services.ConnectManager;
				}
			}

			private INetworkTracker NetworkTracker
			{
				get
				{
					return this.services.GetNetworkTracker();
				}
			}

			private IServerProbe ServerProbe
			{
				get
				{
					return this.services.GetServerProbe();
				}
			}

			public int Weight
			{
				get
				{
					return 10;
				}
			}

			public bool IsCancelled
			{
				get
				{
					return this.isCancelled;
				}
				private set
				{
					this.isCancelled = value;
				}
			}

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				// A fresh event for each run. OnConnectionStateChanged sets it on either Connected
				// or Disconnected.
				this.connectedEvent = new ManualResetEventSlim();
				Settings settings = this.services.AppSettings.Settings;
				// This snapshot is copied back in the finally block, which undoes the three
				// settings changed below.
				App.Branding.AppSettings savedSettings = settings.GetAppSettings();
				try
				{
					this.ConnectManager.SetAutoReconnect(true);
					// The handler is subscribed before ConnectAsync so that no state change is
					// missed.
					this.ConnectManager.ConnectionStateChanged += new EventHandler<ConnectionStateEventArgs>(this.OnConnectionStateChanged);
					this.ConnectManager.SetAutoReconnect(false);
					string title = string.Format(StringResources.GetString(31326), this.protocol);
					progress.ProgressChanged(0, title + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsConnectingToVPN?.ToString());
					settings.BindVpn = false;
					settings.LimitConnectionToVpn = false;
					settings.UseFallback = false;
					this.services.ApplyServiceInterfaceSettings();
					NetworkInfo networkInfo = this.NetworkTracker.Current;
					// The returned task is not awaited. The wait on connectedEvent below decides
					// when to go on.
					this.ConnectManager.ConnectAsync(networkInfo.HostName, networkInfo.Exit?.HostName, this.protocol, false, 0, default(int?));
					// Throws OperationCanceledException on cancellation, and the finally block
					// still runs. If no Connected or Disconnected event ever arrives, only
					// cancellation ends this wait.
					this.connectedEvent.Wait(cancellationToken);
					// Disconnected after the event means the connection failed. The step marks
					// itself cancelled and returns without a report entry.
					if (this.ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
					{
						this.IsCancelled = true;
						this.logger.Warn(StringResources.GetString(31342));
						return;
					}
					// This pause ends early if cancellation is signalled, but it does not throw.
					cancellationToken.WaitHandle.WaitOne(500);
					if (!this.ServerProbe.IsReachable())
					{
						this.IsCancelled = true;
						this.logger.Warn(StringResources.GetString(31406));
						return;
					}
					// The fixed percentages 10 to 90 are relative to this step's slice, and
					// ScaledProgress maps them into it.
					progress.ProgressChanged(10, title + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsWhoisLookup?.ToString());
					this.ServerProbe.Reconnect();
					cancellationToken.ThrowIfCancellationRequested();
					progress.ProgressChanged(20, title + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsTraceroute?.ToString());
					this.ServerProbe.CancelConnection();
					cancellationToken.ThrowIfCancellationRequested();
					progress.ProgressChanged(30, title + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsPing?.ToString());
					this.ServerProbe.Ping();
					cancellationToken.ThrowIfCancellationRequested();
					progress.ProgressChanged(40, title + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsUploadSpeed?.ToString());
					this.MeasureSpeed(true, cancellationToken);
					progress.ProgressChanged(65, title + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsDownloadSpeed?.ToString());
					float downloadSpeed = this.MeasureSpeed(false, cancellationToken);
					progress.ProgressChanged(90, title + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsCollectResults?.ToString());
					string json = null;
					// At most three calls, with a one-second wait after the first and second
					// failures only. Example: null, null, then JSON means two waits and a total of
					// three calls.
					for (int attempt = 0; attempt < 3; attempt++)
					{
						json = this.ServerProbe.GetCountryCode();
						if (json != null)
						{
							break;
						}
						if (attempt < 2)
						{
							cancellationToken.WaitHandle.WaitOne(1000);
							cancellationToken.ThrowIfCancellationRequested();
						}
					}
					// After three null results, a fixed resource message stands in as the entry
					// content and is logged as a warning.
					if (json == null)
					{
						json = StringResources.GetString(31484);
						this.logger.Warn(json);
					}
					else
					{
						// JObject.Parse throws on text that is not JSON. The exception leaves Run
						// after the finally block and reaches OnSendCompleted as a fault.
						JObject jobject = JObject.Parse(json);
						JToken traceroute = jobject[StringResources.GetString(31558)];
						if (traceroute != null)
						{
							// The traceroute value is removed from the object and stored as its
							// own entry, keyed by protocol.
							jobject.Remove(StringResources.GetString(31558));
							this.report.AddEntry(string.Format(StringResources.GetString(31572), this.protocol), traceroute.ToObject<string>(), true);
						}
						JArray pings = jobject[StringResources.GetString(31626)] as JArray;
						if (pings != null)
						{
							// Sums the latency field of the array items that IsNamedInfo accepts
							// and adds the total as a new property.
							float latency = pings.Where(new Func<JToken, bool>(DelegateCache.Instance.IsNamedInfo)).Select(new Func<JToken, float>(DelegateCache.Instance.ReadLatency)).Sum();
							jobject.Add(StringResources.GetString(31656), JToken.FromObject(latency));
						}
						// JObject.Add throws if the property name is already present in the probe
						// JSON.
						jobject.Add(StringResources.GetString(31696), JToken.FromObject(downloadSpeed));
						json = jobject.ToString();
					}
					this.report.AddEntry(string.Format(StringResources.GetString(31740), this.protocol), json, true);
				}
				finally
				{
					// Unsubscribing first means the handler does not see the Disconnect below. The
					// settings are then restored from the snapshot and applied again. The final
					// pause ends early on cancellation.
					this.ConnectManager.ConnectionStateChanged -= new EventHandler<ConnectionStateEventArgs>(this.OnConnectionStateChanged);
					this.ConnectManager.Disconnect(false);
					this.ConnectManager.SetAutoReconnect(false);
					this.ConnectManager.SetAutoReconnect(true);
					settings.CopyFrom(savedSettings);
					this.services.ApplyServiceInterfaceSettings();
					cancellationToken.WaitHandle.WaitOne(500);
				}
			}

			/// <summary>
			/// Both end states release Run's wait, and Run then checks GetConnectionState to tell
			/// them apart. Other states are ignored.
			/// </summary>
			private void OnConnectionStateChanged(object sender, ConnectionStateEventArgs args)
			{
				if (args.GetState() == ConnectionState.Connected)
				{
					this.connectedEvent.Set();
					return;
				}
				if (args.GetState() == ConnectionState.Disconnected)
				{
					this.connectedEvent.Set();
				}
			}

			/// <summary>
			/// Has two phases. First, ten PingWorkers fetch one port each into state.ports, and all
			/// must finish. Then a sampler records the cumulative byte count about once a second
			/// while ten SpeedTestWorkers transfer data on their ports. The upload flag selects the
			/// Upstream or Downstream port, the send or receive buffer size, and Send or Receive.
			/// The result comes from the samples.
			/// </summary>
			private float MeasureSpeed(bool upload, CancellationToken cancellationToken)
			{
				PingState state = new PingState();
				state.step = this;
				state.getPort = upload ? new Func<int?>(this.ServerProbe.Upstream) : new Func<int?>(this.ServerProbe.Downstream);
				state.direction = upload ? StringResources.GetString(31806) : StringResources.GetString(31782);
				state.getBufferSize = upload ? new Func<Socket, int>(DelegateCache.Instance.SendBufferSize) : new Func<Socket, int>(DelegateCache.Instance.ReceiveBufferSize);
				state.transfer = upload ? new Func<Socket, byte[], int>(DelegateCache.Instance.SendBytes) : new Func<Socket, byte[], int>(DelegateCache.Instance.ReceiveBytes);
				state.samples = new List<long>();
				Task[] tasks = new Task[10];
				state.ports = new int?[10];
				for (int i = 0; i < 10; i++)
				{
					PingWorker pingWorker = new PingWorker();
					pingWorker.state = state;
					pingWorker.index = i;
					tasks[i] = Task.Run(new Action(pingWorker.SendPings), cancellationToken);
				}
				Task.WaitAll(tasks, cancellationToken);
				// stopEvent must exist before the sampler starts at the next Task.Run, because
				// CollectSamples reads it at once.
				state.stopEvent = new ManualResetEventSlim();
				state.totalBytes = 0L;
				Task.Run(new Action(state.CollectSamples), cancellationToken);
				for (int i = 0; i < 10; i++)
				{
					SpeedTestWorker speedTestWorker = new SpeedTestWorker();
					speedTestWorker.state = state;
					speedTestWorker.index = i;
					tasks[i] = Task.Run(new Action(speedTestWorker.RunSpeedTest), cancellationToken);
				}
				try
				{
					Task.WaitAll(tasks, cancellationToken);
				}
				finally
				{
					// Setting the event in finally stops the sampler even when WaitAll throws on
					// cancellation.
					state.stopEvent.Set();
				}
				// Scans the consecutive sample deltas for the first one that falls. Example: with
				// samples 0, 3000, 6000, 9000, 9500, the deltas are 3000, 3000, 3000, 500. At i=4,
				// 500 + 1024 < 3000, so rampEnd = 3.
				long previousDelta = 0L;
				int rampEnd = -1;
				for (int i = 1; i < state.samples.Count; i++)
				{
					long delta = state.samples[i] - state.samples[i - 1];
					// The 1024-byte margin means small changes between deltas are not counted as a
					// drop.
					if (delta + 1024L < previousDelta)
					{
						rampEnd = i - 1;
						break;
					}
					previousDelta = delta;
				}
				// The speed is the bytes per sample interval up to the drop. In the example above
				// it is (9000−0)/3 = 3000. If no drop is found, or the drop sits at index 0, the
				// result stays 0.
				float speed = 0f;
				if (rampEnd > 0)
				{
					speed = (state.samples[rampEnd] - state.samples[0]) * 1f / rampEnd;
				}
				return speed;
			}

			private readonly DiagnosticsReport report;

			private readonly VpnProtocol protocol;

			private readonly IClientServices services;

			private readonly ILogger logger;

			private ManualResetEventSlim connectedEvent;

			private bool isCancelled;

			/// <summary>
			/// A single static instance holds the method targets for the delegates that the step
			/// and MeasureSpeed use.
			/// </summary>
			private sealed class DelegateCache
			{
				static DelegateCache()
				{
					DelegateCache.Instance = new DelegateCache();
				}

				internal bool IsNamedInfo(JToken token)
				{
					// Compares a field of the array item with the same resource string that
					// MeasureSpeed uses as the upload direction label.
					return Convert.ToString(token[StringResources.GetString(34152)]) == StringResources.GetString(31806);
				}

				internal float ReadLatency(JToken token)
				{
					return Convert.ToSingle(token[StringResources.GetString(34164)]);
				}

				internal int SendBufferSize(Socket socket)
				{
					return socket.SendBufferSize;
				}

				internal int ReceiveBufferSize(Socket socket)
				{
					return socket.ReceiveBufferSize;
				}

				internal int SendBytes(Socket socket, byte[] buffer)
				{
					return socket.Send(buffer);
				}

				internal int ReceiveBytes(Socket socket, byte[] buffer)
				{
					return socket.Receive(buffer);
				}

				public static readonly DelegateCache Instance;
			}

			/// <summary>
			/// State shared by the port fetchers, the transfer workers and the sampler. Each worker
			/// writes only its own index in ports. totalBytes is changed only through
			/// Interlocked.Add and read through Interlocked.Read, so the 64-bit value is never
			/// torn.
			/// </summary>
			private sealed class PingState
			{
				/// <summary>
				/// Each pass waits up to one second and then appends the running total. The first
				/// sample is taken about a second after start, so samples[0] need not be 0. When
				/// stopEvent is set during a wait, the wait returns at once, one last sample is
				/// added, and the loop ends.
				/// </summary>
				internal void CollectSamples()
				{
					while (!this.stopEvent.IsSet)
					{
						this.stopEvent.WaitHandle.WaitOne(1000);
						this.samples.Add(Interlocked.Read(ref this.totalBytes));
					}
				}

				public Func<int?> getPort;

				public int?[] ports;

				public ManualResetEventSlim stopEvent;

				public List<long> samples;

				public long totalBytes;

				public NetworkDiagnosticStep step;

				public string direction;

				public Func<Socket, int> getBufferSize;

				public Func<Socket, byte[], int> transfer;
			}

			private sealed class PingWorker
			{
				/// <summary>
				/// Tries three times, sleeping 500 ms after every miss, the last one included.
				/// After about 1.5 s with no port, the slot stays null.
				/// </summary>
				internal void SendPings()
				{
					for (int attempt = 0; attempt < 3; attempt++)
					{
						int? port = this.state.getPort();
						if (port.HasValue)
						{
							this.state.ports[this.index] = port;
							return;
						}
						Thread.Sleep(500);
					}
				}

				public int index;

				public PingState state;
			}

			private sealed class SpeedTestWorker
			{
				/// <summary>
				/// A null port or a failed connect is logged at debug level and adds no bytes. The
				/// finally block disposes the client on every path after it is created.
				/// </summary>
				internal void RunSpeedTest()
				{
					int? port = this.state.ports[this.index];
					if (!port.HasValue)
					{
						this.state.step.logger.Debug(this.state.direction + StringResources.GetString(34192));
						return;
					}
					TcpClient tcpClient = new TcpClient();
					try
					{
						Socket socket;
						try
						{
							tcpClient.Connect(this.state.step.ServerProbe.GetServerName(), port.Value);
							socket = tcpClient.Client;
							this.state.step.logger.Debug(string.Format(StringResources.GetString(34244), this.state.direction, port.Value));
						}
						catch (Exception)
						{
							this.state.step.logger.Debug(string.Format(StringResources.GetString(34324), this.state.direction, port.Value));
							return;
						}
						// The buffer is sized to the socket's own send or receive buffer, so each
						// call moves at most that many bytes.
						byte[] buffer = new byte[this.state.getBufferSize(socket)];
						int transferred = 0;
						// With one-second timeouts, a blocked Send or Receive throws after a
						// second without progress, and the catch below ends the loop.
						socket.ReceiveTimeout = 1000;
						socket.SendTimeout = 1000;
						Stopwatch stopwatch = Stopwatch.StartNew();
						int iterations = 0;
						while (socket.Connected)
						{
							try
							{
								int count = this.state.transfer(socket, buffer);
								iterations++;
								transferred += count;
								// transferred is used only for this worker's log line. The shared
								// total is what the sampler reads.
								Interlocked.Add(ref this.state.totalBytes, count);
							}
							catch (Exception)
							{
								break;
							}
						}
						this.state.step.logger.Debug(string.Format(StringResources.GetString(34410), new object[]
						{
							this.state.direction,
							port.Value,
							transferred,
							stopwatch.ElapsedMilliseconds,
							iterations
						}));
					}
					finally
					{
						if (tcpClient != null)
						{
							tcpClient.Dispose();
						}
					}
				}

				public int index;

				public PingState state;
			}
		}

		/// <summary>
		/// Weight 2. Runs only when the ticket is urgent or some network step ended cancelled. It
		/// then reads log files for both targets and runs the three processes at the same time,
		/// waiting for all of them.
		/// </summary>
		private class LogCollectionStep : IDiagnosticStep
		{
			public LogCollectionStep(DiagnosticsReport report, ILogger logger, Func<bool> hasPendingSteps, Func<bool> hasRunnableSteps, string logDirectory)
			{
				this.report = report;
				this.logger = logger;
				this.hasPendingSteps = hasPendingSteps;
				this.hasRunnableSteps = hasRunnableSteps;
				this.logDirectory = logDirectory;
			}

			public int Weight
			{
				get
				{
					return 2;
				}
			}

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				CollectionState collectionState = new CollectionState();
				collectionState.step = this;
				collectionState.progress = progress;
				if (!this.hasPendingSteps())
				{
					return;
				}
				collectionState.progress.ProgressChanged(0, ResourceNames.UI_ContactSupportWindow_CollectingData.ToString());
				List<Task> tasks = new List<Task>();
				// The total is 2 + 3 = 5, so each finished task moves progress to 20, 40, 60, 80
				// and then 100.
				collectionState.total = GetPingTargets().Count<PingTarget>() + GetProcessSpecs().Count<ProcessSpec>();
				collectionState.completed = 0;
				foreach (PingTarget target in GetPingTargets())
				{
					FileCollectionState fileCollectionState = new FileCollectionState();
					fileCollectionState.state = collectionState;
					fileCollectionState.target = target;
					tasks.Add(Task.Run(new Action(fileCollectionState.CollectFiles), cancellationToken));
				}
				using (IEnumerator<ProcessSpec> enumerator = GetProcessSpecs().GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ProcessSpec spec = enumerator.Current;
						ProcessRunState processRunState = new ProcessRunState();
						processRunState.state = collectionState;
						processRunState.spec = spec;
						tasks.Add(Task.Run(new Action(processRunState.RunProcess), cancellationToken));
					}
				}
				Task.WaitAll(tasks.ToArray<Task>(), cancellationToken);
			}

			private readonly DiagnosticsReport report;

			private readonly ILogger logger;

			private readonly Func<bool> hasPendingSteps;

			private readonly Func<bool> hasRunnableSteps;

			private readonly string logDirectory;

			private sealed class CollectionState
			{
				public LogCollectionStep step;

				public int completed;

				public IProgressReporter progress;

				public int total;
			}

			private sealed class FileCollectionState
			{
				public void CollectFiles()
				{
					try
					{
						// With no log directory configured, the current directory is searched.
						// Otherwise a resource-named subfolder of it is searched.
						DirectoryInfo directoryInfo = !string.IsNullOrEmpty(this.state.step.logDirectory) ? new DirectoryInfo(Path.Combine(this.state.step.logDirectory, StringResources.GetString(2844))) : new DirectoryInfo(Environment.CurrentDirectory);
						if (!directoryInfo.Exists)
						{
							// Returning here adds no entry, but the finally block still counts the
							// task as done.
							return;
						}
						// The capacity is TimeoutMs when a network step ended cancelled, and Count
						// otherwise. For the first target that is 10000 or 3000 lines.
						FixedSizedQueue<string> fixedSizedQueue = new FixedSizedQueue<string>(this.state.step.hasRunnableSteps() ? this.target.TimeoutMs : this.target.Count);
						try
						{
							// Files matching the Host pattern are read oldest-created first, so
							// the newest lines are enqueued last.
							using (IEnumerator<FileInfo> enumerator = (from file in directoryInfo.EnumerateFiles(this.target.Host)
							orderby file.CreationTimeUtc
							select file).GetEnumerator())
							{
								while (enumerator.MoveNext())
								{
									SupportCommand.ReadLinesInto(enumerator.Current.FullName, fixedSizedQueue);
								}
							}
						}
						catch (Exception ex)
						{
							this.state.step.logger.Warn(string.Concat(StringResources.GetString(20264), this.target.Host, StringResources.GetString(20298), ex.Message));
						}
						this.state.step.report.AddEntry(this.target.Name, string.Join(Environment.NewLine, fixedSizedQueue), false);
					}
					finally
					{
						// Interlocked.Increment, because the tasks finish on different threads.
						// ProgressChanged can therefore be called from several threads.
						int completed = Interlocked.Increment(ref this.state.completed);
						this.state.progress.ProgressChanged((int)(completed * 100.0 / this.state.total), null);
					}
				}

				public PingTarget target;

				public CollectionState state;
			}

			private sealed class ProcessRunState
			{
				public void RunProcess()
				{
					try
					{
						// An entry is stored only when ProcessHelper.Start reports no exception.
						// Otherwise only a warning is logged.
						ProcessStartOutput processStartOutput = ProcessHelper.Start(this.spec.FileName, this.spec.Arguments, null);
						if (processStartOutput.Exception == null)
						{
							this.state.step.report.AddEntry(this.spec.FileName + StringResources.GetString(34582), processStartOutput.Output, false);
						}
						else
						{
							this.state.step.logger.Warn(string.Concat(StringResources.GetString(20264), this.spec.FileName, StringResources.GetString(20298), processStartOutput.Exception.Message));
						}
					}
					finally
					{
						int completed = Interlocked.Increment(ref this.state.completed);
						this.state.progress.ProgressChanged((int)(completed * 100.0 / this.state.total), null);
					}
				}

				public ProcessSpec spec;

				public CollectionState state;
			}
		}

		/// <summary>
		/// Weight 1, and it always runs last, so it sends every entry added earlier.
		/// </summary>
		private class TicketSubmitStep : IDiagnosticStep
		{
			public TicketSubmitStep(IClientServices services, SupportTicket ticket, DiagnosticsReport report)
			{
				this.services = services;
				this.ticket = ticket;
				this.report = report;
			}

			public int Weight
			{
				get
				{
					return 1;
				}
			}

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				progress.ProgressChanged(0, ResourceNames.UI_ContactSupportWindow_Sending.ToString());
				string email;
				switch (this.ticket.TicketType)
				{
				// A ticket type outside the three handled cases throws before anything is sent.
				default:
					throw new ArgumentOutOfRangeException();
				case SupportTicketType.Question:
					email = StringResources.GetString(31854);
					break;
				case SupportTicketType.Crash:
					email = StringResources.GetString(31840);
					break;
				case SupportTicketType.Issue:
					email = StringResources.GetString(31826);
					break;
				}
				// A false result becomes SupportTicketException, which HandleException logs
				// without enqueuing it to Sentry.
				if (!this.services.GetAuthenticationService().Authenticate(this.ticket.Email, this.ticket.Message, email, this.report.Entries, this.ticket.GetSubject(), this.services.AppSettings.Settings.Credentials.Uuid))
				{
					throw new SupportTicketException(StringResources.GetString(31874));
				}
			}

			private readonly IClientServices services;

			private readonly SupportTicket ticket;

			private readonly DiagnosticsReport report;
		}

		/// <summary>
		/// Holds SendAsync's arguments for the background delegate and its continuation.
		/// </summary>
		private sealed class SendContext
		{
			internal void RunCollection()
			{
				this.command.RunDiagnostics(this.ticket, this.cancellationToken, this.progress);
			}

			/// <summary>
			/// A cancelled run is only logged. For a faulted run, HandleException returns true for
			/// every inner exception, so Handle does not rethrow.
			/// </summary>
			internal void OnSendCompleted(Task task)
			{
				if (task.IsCanceled)
				{
					this.command.GetLogger().Debug(StringResources.GetString(31896));
					return;
				}
				if (task.IsFaulted)
				{
					task.Exception.Handle(new Func<Exception, bool>(this.HandleException));
				}
			}

			/// <summary>
			/// Every exception is logged as an error. All except SupportTicketException are also
			/// enqueued to SentryLogger.
			/// </summary>
			internal bool HandleException(Exception exception)
			{
				this.command.GetLogger().Error(StringResources.GetString(31972), exception);
				if (exception is SupportTicketException)
				{
					return true;
				}
				SentryLogger.Me.EnqueueException(exception, StringResources.GetString(31972), null, null);
				return true;
			}

			public SupportCommand command;

			public SupportTicket ticket;

			public CancellationToken cancellationToken;

			public IProgressReporter progress;
		}

		/// <summary>
		/// Both predicates read the steps list when they are called, not when it is built.
		/// HasPendingSteps is true for an urgent ticket or any network step with IsCancelled set.
		/// HasRunnableSteps checks only that flag.
		/// </summary>
		private sealed class DiagnosticsPlan
		{
			internal bool HasPendingSteps()
			{
				return this.ticket.GetUrgent() || this.steps.OfType<NetworkDiagnosticStep>().Any(new Func<NetworkDiagnosticStep, bool>(StepPredicates.Instance.IsNetworkStep));
			}

			internal bool HasRunnableSteps()
			{
				return this.steps.OfType<NetworkDiagnosticStep>().Any(new Func<NetworkDiagnosticStep, bool>(StepPredicates.Instance.IsNetworkStepAlt));
			}

			public SupportTicket ticket;

			public List<IDiagnosticStep> steps;
		}

		/// <summary>
		/// A single static instance whose methods serve as the predicate and weight delegates.
		/// IsNetworkStep and IsNetworkStepAlt both return IsCancelled.
		/// </summary>
		private sealed class StepPredicates
		{
			static StepPredicates()
			{
				StepPredicates.Instance = new StepPredicates();
			}

			internal bool IsNetworkStep(NetworkDiagnosticStep step)
			{
				return step.IsCancelled;
			}

			internal bool IsNetworkStepAlt(NetworkDiagnosticStep step)
			{
				return step.IsCancelled;
			}

			internal int StepWeight(IDiagnosticStep step)
			{
				return step.Weight;
			}

			public static readonly StepPredicates Instance;
		}

		/// <summary>
		/// Marks a rejected submission, so HandleException keeps it out of the Sentry queue.
		/// </summary>
		private class SupportTicketException : Exception
		{
			public SupportTicketException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Weight sets the step's share of the overall bar. Run reports 0–100 to a reporter already
		/// scaled to that share.
		/// </summary>
		private interface IDiagnosticStep
		{
			int Weight { get; }

			void Run(CancellationToken cancellationToken, IProgressReporter progress);
		}

		/// <summary>
		/// FileName and Arguments are passed to ProcessHelper.Start. FileName also forms the report
		/// key.
		/// </summary>
		private class ProcessSpec
		{
			public string FileName
			{
				get
				{
					return this.fileName;
				}
				set
				{
					this.fileName = value;
				}
			}

			public string Arguments
			{
				get
				{
					return this.arguments;
				}
				set
				{
					this.arguments = value;
				}
			}

			private string fileName;

			private string arguments;
		}

		/// <summary>
		/// Despite the type name, LogCollectionStep uses these values for log file search and queue
		/// sizing, as the GetPingTargets comment describes.
		/// </summary>
		private class PingTarget
		{
			public int TimeoutMs
			{
				get
				{
					return this.timeoutMs;
				}
				set
				{
					this.timeoutMs = value;
				}
			}

			public int Count
			{
				get
				{
					return this.count;
				}
				set
				{
					this.count = value;
				}
			}

			public string Host
			{
				get
				{
					return this.host;
				}
				set
				{
					this.host = value;
				}
			}

			public string Name
			{
				get
				{
					return this.name;
				}
				set
				{
					this.name = value;
				}
			}

			private int timeoutMs;

			private int count;

			private string host;

			private string name;
		}
	}
}
