/*
 * Builds a support report and sends it. RunDiagnosticsAsync checks its arguments and runs
 * RunDiagnostics on a worker task. That method builds an ordered list of items and runs them one
 * after another: system info, optional per-protocol VPN connection and speed tests, log and
 * command output collection, and finally the ticket send. Every item writes into one shared
 * ReportStore, whose entries the last item sends with the request. Overall progress is split
 * between the items by weight. The order is required: log collection reads whether any connection
 * test failed, and the ticket must go last so the store is complete.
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
using App.Contracts.Progress;
using App.Contracts.Vpn;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Sentry;
using Calmedor.Localization;
using Calmedor.Services;
using Newtonsoft.Json.Linq;

namespace Diagnostics
{
	internal partial class DiagnosticsService : blhW2dXmt4gBYIi8l7j.IApiSession
	{
		/// <summary>
		/// Read again from EKTmY3ULKA() on every access, so the value is never cached in this
		/// class.
		/// </summary>
		private IVpnConnection ConnectManager
		{
			get
			{
				return EKTmY3ULKA().ConnectManager;
			}
		}

		private J9lPClg72AuLZ0t3dpN.ClientSettings AppSettings
		{
			get
			{
				return EKTmY3ULKA().AppSettings;
			}
		}

		/// <summary>
		/// Argument checks run synchronously, so a null request or reporter throws to the caller
		/// before any task is started.
		/// </summary>
		public Task RunDiagnosticsAsync(B0MPDspBblvmaDjQceS.DsXRm1pSuh9fUFOjlrP request, CancellationToken cancellationToken, IProgressReporter progress)
		{
			DiagnosticsService.RunContext context = new DiagnosticsService.RunContext();
			context.Service = this;
			context.Request = request;
			context.CancellationToken = cancellationToken;
			context.Progress = progress;
			if (context.Request == null)
			{
				throw new ArgumentNullException(ResourceStrings.ResourceLoader.iNKVrUsGS8(14998));
			}
			if (context.Progress == null)
			{
				throw new ArgumentNullException(ResourceStrings.ResourceLoader.iNKVrUsGS8(13112));
			}
			// The worker task runs context.Run, and the cancellation token also makes the task
			// Canceled if it fires before the work starts. That task and context.OnCompleted are
			// passed to w67u8gPIP4, whose result is returned.
			return oMHPm5vQ6Kxv4LjcbVD.lXvcQOvT5d9enX5OblR.w67u8gPIP4(Task.Run(new Action(context.Run), context.CancellationToken), new Action<Task>(context.OnCompleted));
		}

		/// <summary>
		/// Builds the item list in a fixed order and runs each item on this thread. The connection
		/// tests must come before DiagnosticsItem, because its callbacks read their Failed flags
		/// when it runs.
		/// </summary>
		private void RunDiagnostics(B0MPDspBblvmaDjQceS.DsXRm1pSuh9fUFOjlrP request, CancellationToken cancellationToken, IProgressReporter progress)
		{
			DiagnosticsService.CollectionState state = new DiagnosticsService.CollectionState();
			state.Request = request;
			P7qmirBDft().Debug(ResourceStrings.ResourceLoader.iNKVrUsGS8(15010));
			state.Items = new List<DiagnosticsService.IDiagnosticItem>();
			DiagnosticsService.ReportStore store = new DiagnosticsService.ReportStore(P7qmirBDft());
			state.Items.Add(new DiagnosticsService.SystemInfoItem(AppSettings, store));
			if (state.Request.AdvancedDiagnostics)
			{
				// Skip(1) leaves the first protocol returned by GetAvailableProtocols untested.
				// Every remaining protocol gets its own test item.
				foreach (VpnProtocol protocol in ConnectManager.GetAvailableProtocols().Skip(1))
				{
					state.Items.Add(new DiagnosticsService.ConnectionTestItem(store, protocol, EKTmY3ULKA(), P7qmirBDft()));
				}
			}
			// Passing state's methods as delegates defers the decision until the item runs, after
			// every connection test has set Failed. HasFailedTests is the switch for extended log
			// line counts.
			state.Items.Add(new DiagnosticsService.DiagnosticsItem(store, P7qmirBDft(), new Func<bool>(state.ShouldCollectLogs), new Func<bool>(state.HasFailedTests), EKTmY3ULKA().aJYpbeU1Ph()));
			state.Items.Add(new DiagnosticsService.SupportTicketItem(EKTmY3ULKA(), state.Request, store));
			// The total weight is at least 3 (DiagnosticsItem 2 plus SupportTicketItem 1), so the
			// division below never divides by zero.
			int totalWeight = state.Items.Sum(item => item.GetWeight());
			int current = 0;
			foreach (DiagnosticsService.IDiagnosticItem item in state.Items)
			{
				progress.ProgressChanged(current, null);
				// Truncation can make the final value fall short of 100. With two tested protocols
				// the weights are 0+10+10+2+1=23, giving shares 0, 43, 43, 8 and 4, so progress
				// ends at 98. Without advanced tests the shares are 0, 66 and 33, ending at 99.
				int share = (int)((double)item.GetWeight() * 100.0 / (double)totalWeight);
				// The scaler maps the item's own 0..100 reports into [current, current+share].
				// SystemInfoItem has share 0, so all of its reports land on the same value.
				DiagnosticsService.ProgressScaler scaler = new DiagnosticsService.ProgressScaler(current, current + share, progress);
				// Checked before every item, so a cancellation stops the run before the next item
				// starts, including before the ticket is sent.
				cancellationToken.ThrowIfCancellationRequested();
				item.Run(cancellationToken, scaler);
				current += share;
				progress.ProgressChanged(current, null);
			}
			P7qmirBDft().Debug(ResourceStrings.ResourceLoader.iNKVrUsGS8(15052));
		}

		/// <summary>
		/// Opening with FileShare.ReadWrite lets a log that another writer still holds open be
		/// read. Lines are enqueued in file order, into a queue shared across several files.
		/// </summary>
		private static void ReadLines(string path, FixedSizedQueue<string> queue)
		{
			using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader streamReader = new StreamReader(fileStream))
				{
					while (streamReader.Peek() != -1)
					{
						queue.Enqueue(streamReader.ReadLine());
					}
				}
			}
		}

		/// <summary>
		/// Lazily yields two log descriptions. The first uses 3000 lines normally and 10000 when
		/// tests failed; the second uses 500 in both cases. Each call yields fresh objects.
		/// </summary>
		private static IEnumerable<DiagnosticsService.LogFile> GetLogFiles()
		{
			DiagnosticsService.LogFile logFile = new DiagnosticsService.LogFile();
			logFile.Name = ResourceStrings.ResourceLoader.iNKVrUsGS8(29310);
			logFile.Pattern = ResourceStrings.ResourceLoader.iNKVrUsGS8(6678);
			logFile.DefaultLineCount = 3000;
			logFile.ExtendedLineCount = 10000;
			yield return logFile;
			logFile = new DiagnosticsService.LogFile();
			logFile.Name = ResourceStrings.ResourceLoader.iNKVrUsGS8(29328);
			logFile.Pattern = ResourceStrings.ResourceLoader.iNKVrUsGS8(29360);
			logFile.DefaultLineCount = 500;
			logFile.ExtendedLineCount = 500;
			yield return logFile;
		}

		/// <summary>
		/// Yields three name and value pairs, which ProcessState passes to ProcessHelper.Start. The
		/// Name also forms the key of the stored output.
		/// </summary>
		private static IEnumerable<DiagnosticsService.NameValuePair> GetCommands()
		{
			DiagnosticsService.NameValuePair command = new DiagnosticsService.NameValuePair();
			command.Name = ResourceStrings.ResourceLoader.iNKVrUsGS8(29394);
			command.Value = ResourceStrings.ResourceLoader.iNKVrUsGS8(29414);
			yield return command;
			command = new DiagnosticsService.NameValuePair();
			command.Name = ResourceStrings.ResourceLoader.iNKVrUsGS8(29426);
			command.Value = ResourceStrings.ResourceLoader.iNKVrUsGS8(29444);
			yield return command;
			command = new DiagnosticsService.NameValuePair();
			command.Name = ResourceStrings.ResourceLoader.iNKVrUsGS8(29452);
			command.Value = ResourceStrings.ResourceLoader.iNKVrUsGS8(29466);
			yield return command;
		}

		/// <summary>
		/// Shared sink for all report data. A ConcurrentDictionary is used because DiagnosticsItem
		/// tasks store into it in parallel.
		/// </summary>
		private class ReportStore
		{
			public ReportStore(ILogger logger)
			{
				entries = new ConcurrentDictionary<string, string>();
				this.logger = logger;
			}

			public void StoreEncoded(string key, string value, bool log = false)
			{
				// Writing to an existing key replaces its value, so the last writer wins. Values
				// are kept as Base64 of UTF-8, for example "ab" becomes "YWI=". Only the optional
				// debug log shows the plain text.
				entries[key] = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
				if (log)
				{
					logger.Debug(string.Concat(new string[]
					{
						ResourceStrings.ResourceLoader.iNKVrUsGS8(28462),
						key,
						ResourceStrings.ResourceLoader.iNKVrUsGS8(28488),
						Environment.NewLine,
						value
					}));
				}
			}

			/// <summary>
			/// Exposes the live dictionary rather than a copy. SupportTicketItem hands it directly
			/// to the send call.
			/// </summary>
			public IDictionary<string, string> Entries
			{
				get
				{
					return entries;
				}
			}

			private readonly ILogger logger;

			private readonly ConcurrentDictionary<string, string> entries;
		}

		private partial class ProgressScaler : IProgressReporter
		{
			public void ProgressChanged(int e, string i)
			{
				// Linear mapping from 0..100 into [start, end], truncated to an int. For example,
				// start 43, end 86 and e 50 give 43+43*0.5=64.5, which becomes 64.
				int scaled = (int)((double)start + (double)(end - start) * ((double)e / 100.0));
				inner.ProgressChanged(scaled, i);
			}

			private readonly int start;

			private readonly int end;

			private readonly IProgressReporter inner;
		}

		/// <summary>
		/// Weight 0, so it takes no share of overall progress. It always runs first and records one
		/// block of "key value" lines.
		/// </summary>
		private class SystemInfoItem : DiagnosticsService.IDiagnosticItem
		{
			public SystemInfoItem(J9lPClg72AuLZ0t3dpN.ClientSettings settings, DiagnosticsService.ReportStore store)
			{
				this.settings = settings;
				this.store = store;
			}

			public int GetWeight()
			{
				return 0;
			}

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				DiagnosticsService.SystemInfoItem.SystemInfoBuilder builder = new DiagnosticsService.SystemInfoItem.SystemInfoBuilder();
				builder.text = new StringBuilder();
				Action<string, string> action = new Action<string, string>(builder.AppendEntry);
				// The app version, OS and runtime descriptions come from the Sentry context
				// object. The architecture comes from RuntimeInformation.
				SharpRaven.Data.Context.Contexts contexts = (SharpRaven.Data.Context.Contexts)SentryLogger.GetContexts();
				action(ResourceStrings.ResourceLoader.iNKVrUsGS8(7552), contexts.App.Version);
				action(ResourceStrings.ResourceLoader.iNKVrUsGS8(28494), contexts.OperatingSystem.RawDescription);
				action(ResourceStrings.ResourceLoader.iNKVrUsGS8(28516), contexts.Runtime.RawDescription);
				action(ResourceStrings.ResourceLoader.iNKVrUsGS8(28534), RuntimeInformation.OSArchitecture.ToString());
				action(ResourceStrings.ResourceLoader.iNKVrUsGS8(28562), settings.luAz9wrjLP());
				// Stored with logging enabled, so the collected text also goes to the debug log.
				store.StoreEncoded(ResourceStrings.ResourceLoader.iNKVrUsGS8(28588), builder.text.ToString(), true);
			}

			private readonly J9lPClg72AuLZ0t3dpN.ClientSettings settings;

			private readonly DiagnosticsService.ReportStore store;

			private sealed class SystemInfoBuilder
			{
				internal void AppendEntry(string key, string value)
				{
					text.AppendLine(key + ResourceStrings.ResourceLoader.iNKVrUsGS8(10518) + value);
				}

				public StringBuilder text;
			}
		}

		/// <summary>
		/// Connects the VPN with one protocol, runs the diagnostic tool's steps, and measures
		/// throughput over raw TCP. It records the JSON result under a protocol-specific key. The
		/// user's settings are restored afterwards in every case.
		/// </summary>
		private class ConnectionTestItem : DiagnosticsService.IDiagnosticItem
		{
			private IVpnConnection ConnectManager
			{
				get
				{
					return configuration.ConnectManager;
				}
			}

			private oGbQbmg0emLlh15sa0Q.NetworkInfoEnumerator NetworkInfos
			{
				get
				{
					return configuration.u3FpMUXRkA();
				}
			}

			private st0p7E4gGwiIpRhLu74.jum7yX4vtUWOtiXq6kw DiagnosticsTool
			{
				get
				{
					return configuration.Lqfpd2hHNL();
				}
			}

			public ConnectionTestItem(DiagnosticsService.ReportStore store, VpnProtocol protocol, V70oQagXVuyr4o2ZSt3.ApplicationConfiguration configuration, ILogger logger)
			{
				this.store = store;
				this.protocol = protocol;
				this.configuration = configuration;
				this.logger = logger;
			}

			/// <summary>
			/// Weight 10 per protocol, so connection tests dominate overall progress when advanced
			/// diagnostics are on.
			/// </summary>
			public int GetWeight()
			{
				return 10;
			}

			/// <summary>
			/// Set only when the connection ends Disconnected or PRqbbplylH3 returns false. It is
			/// later read by CollectionState to decide on log collection.
			/// </summary>
			public bool Failed { get; private set; }

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				stateChanged = new ManualResetEventSlim();
				Calmedor.Configuration.Settings settings = configuration.AppSettings.Settings;
				// Snapshot taken before any setting is changed, so the finally block can restore
				// it even if the test throws midway.
				jVAd0btokoGYeCQJOmj.xZoggitiLQmhro8ESa9 snapshot = settings.muCywRUPv7();
				try
				{
					ConnectManager.FWjb6DFIJCT(true);
					// Subscribed before ConnectAsync so that a state change raised during the
					// connect is not missed. A fresh event per run keeps an earlier signal from
					// carrying over.
					ConnectManager.ConnectionStateChanged += new EventHandler<emSotDpkbYv1nDqUAb8.ConnectionStateEventArgs>(OnConnectionStateChanged);
					ConnectManager.SetAutoReconnect(false);
					string prefix = string.Format(ResourceStrings.ResourceLoader.iNKVrUsGS8(28622), protocol);
					progress.ProgressChanged(0, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsConnectingToVPN.ToString());
					// These three settings are switched off only for the duration of the test and
					// take effect through ApplyServiceInterfaceSettings.
					settings.BindVpn = false;
					settings.LimitConnectionToVpn = false;
					settings.UseFallback = false;
					configuration.ApplyServiceInterfaceSettings();
					ConnectManager.ConnectAsync(((Calmedor.Core.Backend.Api.NetworkInfo)NetworkInfos.Current).YxO5JfUb2g, protocol, false, 0, default(int?));
					// Blocks until the handler sees Connected or Disconnected. On cancellation it
					// throws OperationCanceledException, and the finally block still tears
					// everything down.
					stateChanged.Wait(cancellationToken);
					if (ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
					{
						Failed = true;
						logger.Warn(ResourceStrings.ResourceLoader.iNKVrUsGS8(28638));
						return;
					}
					// A pause of up to 500 ms that ends early on cancellation without throwing.
					// The next check still runs in that case.
					cancellationToken.WaitHandle.WaitOne(500);
					if (!DiagnosticsTool.PRqbbplylH3())
					{
						Failed = true;
						logger.Warn(ResourceStrings.ResourceLoader.iNKVrUsGS8(28702));
						return;
					}
					// Progress steps 0, 10, 20, 30, 40, 65 and 90 are on this item's own 0..100
					// scale. The scaler maps them into the item's slice.
					progress.ProgressChanged(10, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsWhoisLookup.ToString());
					DiagnosticsTool.IwEbb7c3Cnv();
					cancellationToken.ThrowIfCancellationRequested();
					progress.ProgressChanged(20, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsTraceroute.ToString());
					DiagnosticsTool.h60bby9kyY1();
					cancellationToken.ThrowIfCancellationRequested();
					progress.ProgressChanged(30, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsPing.ToString());
					DiagnosticsTool.Ping();
					cancellationToken.ThrowIfCancellationRequested();
					progress.ProgressChanged(40, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsUploadSpeed.ToString());
					MeasureSpeed(true, cancellationToken);
					progress.ProgressChanged(65, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsDownloadSpeed.ToString());
					float downloadSpeed = MeasureSpeed(false, cancellationToken);
					progress.ProgressChanged(90, prefix + ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsCollectResults.ToString());
					string results = null;
					// Up to three tries, with a 1 s cancellable pause between tries but not after
					// the last. If all three return null, the fixed text below is stored instead
					// and a warning is logged.
					for (int attempt = 0; attempt < 3; attempt++)
					{
						results = DiagnosticsTool.Wwbbbgjqh4J();
						if (results != null)
						{
							break;
						}
						if (attempt != 2)
						{
							cancellationToken.WaitHandle.WaitOne(1000);
							cancellationToken.ThrowIfCancellationRequested();
						}
					}
					if (results == null)
					{
						results = ResourceStrings.ResourceLoader.iNKVrUsGS8(28780);
						logger.Warn(results);
					}
					else
					{
						// One field is moved out of the JSON into its own store entry. An upload
						// total summed from matching entries in the samples array and the locally
						// measured download speed are added, and the reserialised JSON is stored.
						JObject json = JObject.Parse(results);
						JToken extra = json[ResourceStrings.ResourceLoader.iNKVrUsGS8(28854)];
						if (extra != null)
						{
							json.Remove(ResourceStrings.ResourceLoader.iNKVrUsGS8(28854));
							store.StoreEncoded(string.Format(ResourceStrings.ResourceLoader.iNKVrUsGS8(28868), protocol), extra.ToObject<string>(), true);
						}
						JArray samples = json[ResourceStrings.ResourceLoader.iNKVrUsGS8(28922)] as JArray;
						if (samples != null)
						{
							// Keeps only array entries whose label field equals the upload label
							// used by MeasureSpeed, and sums their numeric field. An empty match
							// sums to 0.
							float uploadSpeed = samples.Where(item => Convert.ToString((object)item[ResourceStrings.ResourceLoader.iNKVrUsGS8(31448)]) == ResourceStrings.ResourceLoader.iNKVrUsGS8(29102)).Select(item => Convert.ToSingle((object)item[ResourceStrings.ResourceLoader.iNKVrUsGS8(31460)])).Sum();
							json.Add(ResourceStrings.ResourceLoader.iNKVrUsGS8(28952), JToken.FromObject(uploadSpeed));
						}
						json.Add(ResourceStrings.ResourceLoader.iNKVrUsGS8(28992), JToken.FromObject(downloadSpeed));
						results = json.ToString();
					}
					// The key includes the protocol, so each protocol's result gets its own entry
					// in the report.
					store.StoreEncoded(string.Format(ResourceStrings.ResourceLoader.iNKVrUsGS8(29036), protocol), results, true);
				}
				finally
				{
					// Teardown runs on success, early return and exceptions alike. It disconnects,
					// restores auto-reconnect and the snapshot, and reapplies the settings. A
					// short pause follows before the next item starts.
					ConnectManager.ConnectionStateChanged -= new EventHandler<emSotDpkbYv1nDqUAb8.ConnectionStateEventArgs>(OnConnectionStateChanged);
					ConnectManager.Disconnect(false);
					ConnectManager.FWjb6DFIJCT(false);
					ConnectManager.SetAutoReconnect(true);
					settings.URuyW83RTo(snapshot);
					configuration.ApplyServiceInterfaceSettings();
					cancellationToken.WaitHandle.WaitOne(500);
				}
			}

			/// <summary>
			/// Only Connected and Disconnected release the waiting Run. Any other state is ignored,
			/// so the wait continues.
			/// </summary>
			private void OnConnectionStateChanged(object sender, emSotDpkbYv1nDqUAb8.ConnectionStateEventArgs args)
			{
				if (args.HpjqcmQ20r() == ConnectionState.Connected)
				{
					stateChanged.Set();
					return;
				}
				if (args.HpjqcmQ20r() == ConnectionState.Disconnected)
				{
					stateChanged.Set();
				}
			}

			/// <summary>
			/// Runs three phases. First, 10 parallel tasks fetch ports. Second, a sampler records
			/// cumulative bytes about once a second. Third, 10 parallel TCP transfers run until
			/// their connections end. The result is the average bytes per sample interval before
			/// the first throughput drop.
			/// </summary>
			private float MeasureSpeed(bool upload, CancellationToken cancellationToken)
			{
				DiagnosticsService.ConnectionTestItem.SpeedTestState state = new DiagnosticsService.ConnectionTestItem.SpeedTestState();
				state.Owner = this;
				state.GetPort = upload ? new Func<int?>(DiagnosticsTool.Upstream) : new Func<int?>(DiagnosticsTool.Downstream);
				state.Label = upload ? ResourceStrings.ResourceLoader.iNKVrUsGS8(29102) : ResourceStrings.ResourceLoader.iNKVrUsGS8(29078);
				state.GetBufferSize = upload ? new Func<Socket, int>(socket => socket.SendBufferSize) : new Func<Socket, int>(socket => socket.ReceiveBufferSize);
				state.Transfer = upload ? new Func<Socket, byte[], int>((socket, buffer) => socket.Send(buffer)) : new Func<Socket, byte[], int>((socket, buffer) => socket.Receive(buffer));
				state.Samples = new List<long>();
				// Each task writes only its own Ports slot, so the array needs no locking. A slot
				// left null means that stream is skipped.
				Task[] tasks = new Task[10];
				state.Ports = new int?[10];
				for (int index = 0; index < 10; index++)
				{
					DiagnosticsService.ConnectionTestItem.SampleState sample = new DiagnosticsService.ConnectionTestItem.SampleState();
					sample.State = state;
					sample.Index = index;
					tasks[index] = Task.Run(new Action(sample.FetchPort), cancellationToken);
				}
				Task.WaitAll(tasks, cancellationToken);
				// TotalBytes is reset before sampling starts, so samples count only this
				// measurement's bytes.
				state.Finished = new ManualResetEventSlim();
				state.TotalBytes = 0L;
				Task.Run(new Action(state.CollectSamples), cancellationToken);
				for (int index = 0; index < 10; index++)
				{
					DiagnosticsService.ConnectionTestItem.TcpTestState test = new DiagnosticsService.ConnectionTestItem.TcpTestState();
					test.State = state;
					test.Index = index;
					tasks[index] = Task.Run(new Action(test.RunTransfer), cancellationToken);
				}
				try
				{
					Task.WaitAll(tasks, cancellationToken);
				}
				finally
				{
					// Set in finally so the sampler loop stops even if waiting is cancelled or a
					// transfer task faults.
					state.Finished.Set();
				}
				// Finds the first interval whose delta falls more than 1024 bytes below the
				// previous one. For example, samples 0, 166k, 333k, 500k and 520k give deltas
				// 166k, 167k, 167k and 20k. At index 4, 20k+1024 is below 167k, so start is 3.
				long previous = 0L;
				int start = -1;
				for (int index = 1; index < state.Samples.Count; index++)
				{
					long delta = state.Samples[index] - state.Samples[index - 1];
					// The 1024-byte margin ignores small fluctuations. Only a clear drop ends the
					// steady-rate window.
					if (delta + 1024L < previous)
					{
						start = index - 1;
						break;
					}
					previous = delta;
				}
				float speed = 0f;
				// If no drop is found (start stays -1) or the drop comes at the first interval
				// (start 0), the result is 0. Otherwise it is bytes per sample from the first sample
				// to start: with the numbers above, (500k-0)/3=166k.
				if (start > 0)
				{
					speed = (float)(state.Samples[start] - state.Samples[0]) * 1f / (float)start;
				}
				return speed;
			}

			private readonly DiagnosticsService.ReportStore store;

			private readonly VpnProtocol protocol;

			private readonly V70oQagXVuyr4o2ZSt3.ApplicationConfiguration configuration;

			private readonly ILogger logger;

			private ManualResetEventSlim stateChanged;

			private sealed class SpeedTestState
			{
				internal void CollectSamples()
				{
					// Waits up to 1 s, then records the running total read with Interlocked.Read.
					// One more sample is added after Finished is set.
					while (!Finished.IsSet)
					{
						Finished.WaitHandle.WaitOne(1000);
						Samples.Add(Interlocked.Read(ref TotalBytes));
					}
				}

				public Func<int?> GetPort;

				public int?[] Ports;

				public ManualResetEventSlim Finished;

				public List<long> Samples;

				/// <summary>
				/// Written by transfer tasks through Interlocked.Add and read by the sampler. These
				/// are the only accesses to it outside setup.
				/// </summary>
				public long TotalBytes;

				public DiagnosticsService.ConnectionTestItem Owner;

				public string Label;

				public Func<Socket, int> GetBufferSize;

				public Func<Socket, byte[], int> Transfer;
			}

			private sealed class SampleState
			{
				internal void FetchPort()
				{
					// Up to three attempts. There is a 500 ms sleep after each null result,
					// including the last.
					for (int attempt = 0; attempt < 3; attempt++)
					{
						int? port = State.GetPort();
						if (port.HasValue)
						{
							State.Ports[Index] = port;
							return;
						}
						Thread.Sleep(500);
					}
				}

				public int Index;

				public DiagnosticsService.ConnectionTestItem.SpeedTestState State;
			}

			private sealed class TcpTestState
			{
				internal void RunTransfer()
				{
					// A null port means FetchPort failed for this index. The stream is logged and
					// skipped, and the others still run.
					int? port = State.Ports[Index];
					if (!port.HasValue)
					{
						State.Owner.logger.Debug(State.Label + ResourceStrings.ResourceLoader.iNKVrUsGS8(31488));
						return;
					}
					using (TcpClient tcpClient = new TcpClient())
					{
						Socket socket;
						try
						{
							// Connection failure is logged and ends only this stream. Other
							// streams and the measurement continue.
							tcpClient.Connect(State.Owner.DiagnosticsTool.WfhbbTwc2kc(), port.Value);
							socket = tcpClient.Client;
							State.Owner.logger.Debug(string.Format(ResourceStrings.ResourceLoader.iNKVrUsGS8(31540), State.Label, port.Value));
						}
						catch (Exception)
						{
							State.Owner.logger.Debug(string.Format(ResourceStrings.ResourceLoader.iNKVrUsGS8(31620), State.Label, port.Value));
							return;
						}
						// The buffer matches the socket's send or receive buffer size, depending
						// on the direction chosen in MeasureSpeed.
						byte[] buffer = new byte[State.GetBufferSize(socket)];
						int transferred = 0;
						// With 1 s timeouts, a stalled send or receive throws, which ends the loop
						// through the empty catch.
						socket.ReceiveTimeout = 1000;
						socket.SendTimeout = 1000;
						Stopwatch stopwatch = Stopwatch.StartNew();
						int count = 0;
						try
						{
							while (socket.Connected)
							{
								int bytes = State.Transfer(socket, buffer);
								count++;
								transferred += bytes;
								// Each transfer adds to the shared total, which is what the
								// sampler measures.
								Interlocked.Add(ref State.TotalBytes, (long)bytes);
							}
						}
						catch (Exception)
						{
						}
						State.Owner.logger.Debug(string.Format(ResourceStrings.ResourceLoader.iNKVrUsGS8(31706), new object[]
						{
							State.Label,
							port.Value,
							transferred,
							stopwatch.ElapsedMilliseconds,
							count
						}));
					}
				}

				public int Index;

				public DiagnosticsService.ConnectionTestItem.SpeedTestState State;
			}
		}

		/// <summary>
		/// Weight 2. It collects log tails and command output in parallel, but only when the
		/// request asks for it or a connection test failed.
		/// </summary>
		private class DiagnosticsItem : DiagnosticsService.IDiagnosticItem
		{
			public DiagnosticsItem(DiagnosticsService.ReportStore store, ILogger logger, Func<bool> shouldCollectLogs, Func<bool> useExtendedLogs, string logDirectory)
			{
				this.store = store;
				this.logger = logger;
				this.shouldCollectLogs = shouldCollectLogs;
				this.useExtendedLogs = useExtendedLogs;
				this.logDirectory = logDirectory;
			}

			public int GetWeight()
			{
				return 2;
			}

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				DiagnosticsService.DiagnosticsItem.CollectState state = new DiagnosticsService.DiagnosticsItem.CollectState();
				state.Owner = this;
				state.Progress = progress;
				// Returning early reports no progress. The scaler's surrounding reports still move
				// overall progress past this slice.
				if (!shouldCollectLogs())
				{
					return;
				}
				state.Progress.ProgressChanged(0, ResourceNames.UI_ContactSupportWindow_CollectingData.ToString());
				List<Task> tasks = new List<Task>();
				// Total is 2 log files plus 3 commands, so 5. Each completion adds 20, reporting
				// 20, 40, 60, 80 and 100 in whatever order the tasks finish.
				state.Total = DiagnosticsService.GetLogFiles().Count<DiagnosticsService.LogFile>() + DiagnosticsService.GetCommands().Count<DiagnosticsService.NameValuePair>();
				state.Completed = 0;
				foreach (DiagnosticsService.LogFile logFile in DiagnosticsService.GetLogFiles())
				{
					DiagnosticsService.DiagnosticsItem.LogFileState logFileState = new DiagnosticsService.DiagnosticsItem.LogFileState();
					logFileState.State = state;
					logFileState.LogFile = logFile;
					tasks.Add(Task.Run(new Action(logFileState.Run), cancellationToken));
				}
				foreach (DiagnosticsService.NameValuePair command in DiagnosticsService.GetCommands())
				{
					DiagnosticsService.DiagnosticsItem.ProcessState processState = new DiagnosticsService.DiagnosticsItem.ProcessState();
					processState.State = state;
					processState.Command = command;
					tasks.Add(Task.Run(new Action(processState.Run), cancellationToken));
				}
				// Blocks until every collector finishes. Cancellation throws
				// OperationCanceledException here.
				Task.WaitAll(tasks.ToArray(), cancellationToken);
			}

			private readonly DiagnosticsService.ReportStore store;

			private readonly ILogger logger;

			private readonly Func<bool> shouldCollectLogs;

			private readonly Func<bool> useExtendedLogs;

			private readonly string logDirectory;

			/// <summary>
			/// Shared by all collector tasks. Completed is changed only through
			/// Interlocked.Increment.
			/// </summary>
			private sealed class CollectState
			{
				public DiagnosticsService.DiagnosticsItem Owner;

				public int Completed;

				public IProgressReporter Progress;

				public int Total;
			}

			private sealed class LogFileState
			{
				internal void Run()
				{
					try
					{
						string path;
						// An empty or null log directory falls back to the current working
						// directory. Otherwise a fixed subfolder is used.
						if (string.IsNullOrEmpty(State.Owner.logDirectory))
						{
							path = Environment.CurrentDirectory;
						}
						else
						{
							path = Path.Combine(State.Owner.logDirectory, ResourceStrings.ResourceLoader.iNKVrUsGS8(2902));
						}
						DirectoryInfo directoryInfo = new DirectoryInfo(path);
						// A missing directory stores nothing for this log, but the finally block
						// still counts it as complete.
						if (!directoryInfo.Exists)
						{
							return;
						}
						// HasFailedTests picks the larger line count, for example 10000 instead of
						// 3000 for the first log.
						int lineCount = State.Owner.useExtendedLogs() ? LogFile.ExtendedLineCount : LogFile.DefaultLineCount;
						FixedSizedQueue<string> fixedSizedQueue = new FixedSizedQueue<string>(lineCount);
						try
						{
							// Files are read oldest first by creation time, so lines enter the
							// queue in chronological order.
							foreach (FileInfo fileInfo in directoryInfo.EnumerateFiles(LogFile.Pattern).OrderBy(file => file.CreationTimeUtc))
							{
								DiagnosticsService.ReadLines(fileInfo.FullName, fixedSizedQueue);
							}
						}
						catch (Exception ex)
						{
							State.Owner.logger.Warn(ResourceStrings.ResourceLoader.iNKVrUsGS8(19150) + LogFile.Pattern + ResourceStrings.ResourceLoader.iNKVrUsGS8(19184) + ex.Message);
						}
						// Whatever was read before an enumeration error is still stored. With
						// nothing read, the stored value is an empty string's encoding.
						string text = string.Join(Environment.NewLine, fixedSizedQueue);
						State.Owner.store.StoreEncoded(LogFile.Name, text, false);
					}
					finally
					{
						// Runs even when an exception escapes, so progress always reaches 100 once
						// every task ends.
						int completed = Interlocked.Increment(ref State.Completed);
						State.Progress.ProgressChanged((int)((double)completed * 100.0 / (double)State.Total), null);
					}
				}

				public DiagnosticsService.LogFile LogFile;

				public DiagnosticsService.DiagnosticsItem.CollectState State;
			}

			private sealed class ProcessState
			{
				internal void Run()
				{
					try
					{
						// A start failure is logged and nothing is stored. Otherwise the output is
						// stored under the command name plus a fixed suffix.
						ProcessStartOutput processStartOutput = ProcessHelper.Start(Command.Name, Command.Value, null);
						if (processStartOutput.Exception != null)
						{
							State.Owner.logger.Warn(ResourceStrings.ResourceLoader.iNKVrUsGS8(19150) + Command.Name + ResourceStrings.ResourceLoader.iNKVrUsGS8(19184) + processStartOutput.Exception.Message);
						}
						else
						{
							State.Owner.store.StoreEncoded(Command.Name + ResourceStrings.ResourceLoader.iNKVrUsGS8(31878), processStartOutput.Output, false);
						}
					}
					finally
					{
						int completed = Interlocked.Increment(ref State.Completed);
						State.Progress.ProgressChanged((int)((double)completed * 100.0 / (double)State.Total), null);
					}
				}

				public DiagnosticsService.NameValuePair Command;

				public DiagnosticsService.DiagnosticsItem.CollectState State;
			}
		}

		private partial class SupportTicketItem : DiagnosticsService.IDiagnosticItem
		{
			/// <summary>
			/// Weight 1. It runs last so that store.Entries holds everything collected.
			/// </summary>
			public int GetWeight()
			{
				return 1;
			}

			public void Run(CancellationToken cancellationToken, IProgressReporter progress)
			{
				progress.ProgressChanged(0, ResourceNames.UI_ContactSupportWindow_Sending.ToString());
				string ticketType;
				// Any ticket type other than the three handled ones throws before anything is
				// sent.
				switch (request.TicketType)
				{
				case SupportTicketType.Issue:
					ticketType = ResourceStrings.ResourceLoader.iNKVrUsGS8(29122);
					break;
				case SupportTicketType.Crash:
					ticketType = ResourceStrings.ResourceLoader.iNKVrUsGS8(29136);
					break;
				case SupportTicketType.Question:
					ticketType = ResourceStrings.ResourceLoader.iNKVrUsGS8(29150);
					break;
				default:
					throw new ArgumentOutOfRangeException();
				}
				// A false result from the send becomes a DiagnosticsException. HandleException
				// logs it but does not queue it for Sentry.
				if (!configuration.aGYpVYDAsB().n5obbE1ceC4(request.Email, request.Message, ticketType, store.Entries, request.oeWHTHCLKW(), configuration.AppSettings.Settings.nmCsUy2GsK.Uuid))
				{
					throw new DiagnosticsService.DiagnosticsException(ResourceStrings.ResourceLoader.iNKVrUsGS8(29170));
				}
			}

			private readonly V70oQagXVuyr4o2ZSt3.ApplicationConfiguration configuration;

			private readonly B0MPDspBblvmaDjQceS.DsXRm1pSuh9fUFOjlrP request;

			private readonly DiagnosticsService.ReportStore store;
		}

		/// <summary>
		/// Plain holder pairing a command name with its value.
		/// </summary>
		private class NameValuePair
		{
			public string Name
			{
				get
				{
					return name;
				}
				set
				{
					name = value;
				}
			}

			public string Value
			{
				get
				{
					return pairValue;
				}
				set
				{
					pairValue = value;
				}
			}

			private string name;

			private string pairValue;
		}

		/// <summary>
		/// Describes one log source: a store key, a file search pattern, and two line capacities.
		/// </summary>
		private class LogFile
		{
			public int ExtendedLineCount
			{
				get
				{
					return extendedLineCount;
				}
				set
				{
					extendedLineCount = value;
				}
			}

			public int DefaultLineCount
			{
				get
				{
					return defaultLineCount;
				}
				set
				{
					defaultLineCount = value;
				}
			}

			public string Pattern
			{
				get
				{
					return pattern;
				}
				set
				{
					pattern = value;
				}
			}

			public string Name
			{
				get
				{
					return name;
				}
				set
				{
					name = value;
				}
			}

			private int extendedLineCount;

			private int defaultLineCount;

			private string pattern;

			private string name;
		}

		/// <summary>
		/// Marks an expected send failure, so RunContext can tell it apart from unexpected errors.
		/// </summary>
		private class DiagnosticsException : Exception
		{
			public DiagnosticsException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Carries the arguments of RunDiagnosticsAsync into the worker task and handles how that
		/// task ends.
		/// </summary>
		private sealed class RunContext
		{
			internal void Run()
			{
				Service.RunDiagnostics(Request, CancellationToken, Progress);
			}

			internal void OnCompleted(Task task)
			{
				// A cancelled run only logs at debug level. Nothing is reported as an error.
				if (task.IsCanceled)
				{
					Service.P7qmirBDft().Debug(ResourceStrings.ResourceLoader.iNKVrUsGS8(29192));
					return;
				}
				if (task.IsFaulted)
				{
					// Handle calls HandleException for each inner exception. Because it returns
					// true, none is rethrown.
					task.Exception.Handle(new Func<Exception, bool>(HandleException));
				}
			}

			internal bool HandleException(Exception exception)
			{
				Service.P7qmirBDft().Error(ResourceStrings.ResourceLoader.iNKVrUsGS8(29268), exception);
				// Every fault is logged, but only unexpected ones are queued to Sentry.
				// DiagnosticsException is excluded.
				if (!(exception is DiagnosticsService.DiagnosticsException))
				{
					SentryLogger.Me.EnqueueException(exception, ResourceStrings.ResourceLoader.iNKVrUsGS8(29268), null, null);
				}
				return true;
			}

			public DiagnosticsService Service;

			public B0MPDspBblvmaDjQceS.DsXRm1pSuh9fUFOjlrP Request;

			public CancellationToken CancellationToken;

			public IProgressReporter Progress;
		}

		private sealed class CollectionState
		{
			/// <summary>
			/// True when the request flag is set or any connection test failed. Without advanced
			/// diagnostics there are no tests, so only the flag counts.
			/// </summary>
			internal bool ShouldCollectLogs()
			{
				if (Request.dFAHPOJxJp())
				{
					return true;
				}
				return Items.OfType<DiagnosticsService.ConnectionTestItem>().Any(item => item.Failed);
			}

			/// <summary>
			/// Used as the extended-log switch. It is false when no connection tests ran.
			/// </summary>
			internal bool HasFailedTests()
			{
				return Items.OfType<DiagnosticsService.ConnectionTestItem>().Any(item => item.Failed);
			}

			public B0MPDspBblvmaDjQceS.DsXRm1pSuh9fUFOjlrP Request;

			public List<DiagnosticsService.IDiagnosticItem> Items;
		}

		/// <summary>
		/// Contract for report steps. GetWeight gives the item's relative share of overall
		/// progress, and Run reports 0..100 on the reporter it receives.
		/// </summary>
		private interface IDiagnosticItem
		{
			int GetWeight();

			void Run(CancellationToken cancellationToken, IProgressReporter progress);
		}
	}
}
