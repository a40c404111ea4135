/*
 * Runs an external command-line program as a child process and talks to it line by line over
 * redirected standard input and output. StartProcess launches it and blocks until a readiness line
 * appears on output. After that, SendCommand writes one command and blocks until the output
 * handler sees a terminating line and stores a CommandResponse. The caller thread and the output
 * event thread share state, currentCommand, output, lastResponse, responseReady and cancellation.
 * Commands throw until StartProcess has succeeded, and StartProcess runs again only after an exit
 * has set the state back to Stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using B1uvMk092IMQKI1pTTl;
using ckFLFIoRFpiZasKDTxa;
using Calmedor.Common;
using Calmedor.Common.Logging;

namespace ProcessBridge
{
	internal partial class ExternalClient : IDisposable
	{
		private readonly string executablePath;
		private readonly string baseArguments;
		/// <summary>
		/// Signalled once for startup readiness, then once per command completion, and reset before
		/// each wait.
		/// </summary>
		private readonly ManualResetEventSlim responseReady;
		/// <summary>
		/// Cancelled by Stop, by process exit and by a failure marker, which wakes any blocked
		/// wait.
		/// </summary>
		private CancellationTokenSource cancellation;
		private readonly ILogger logger;
		private Process process;
		private ConnectionState state;
		private readonly object commandLock;
		private string currentCommand;
		/// <summary>
		/// Stays null until the first command echo is seen, and is replaced at each later echo.
		/// </summary>
		private StringBuilder output;
		private CommandResponse lastResponse;
		private bool logOutput;

		public event EventHandler Exited;

		public ExternalClient(string executablePath, string baseArguments)
		{
			responseReady = new ManualResetEventSlim();
			cancellation = new CancellationTokenSource();
			logger = LoggerFactory.Get(GetResourceString(16082));
			commandLock = new object();
			this.executablePath = executablePath ?? throw new ArgumentNullException(GetResourceString(16112));
			this.baseArguments = baseArguments ?? throw new ArgumentNullException(GetResourceString(16134));
		}

		public bool IsConnected()
		{
			return state == ConnectionState.Connected;
		}

		public bool IsFailed()
		{
			return state == ConnectionState.Failed;
		}

		public void StartProcess(string arguments)
		{
			if (state != ConnectionState.Stopped)
			{
				throw new InvalidOperationException(GetResourceString(16168));
			}
			logger.Debug(GetResourceString(16222));
			// A token left cancelled by an earlier stop or exit is replaced, so the wait below
			// does not return at once.
			if (cancellation.IsCancellationRequested)
			{
				cancellation.Dispose();
				cancellation = new CancellationTokenSource();
			}
			responseReady.Reset();
			state = ConnectionState.Starting;
			// A non-empty argument string is appended after a resource separator, and a null or
			// empty one gets a different fixed suffix.
			var startInfo = new ProcessStartInfo(executablePath, string.IsNullOrEmpty(arguments) ? baseArguments + GetResourceString(16282) : baseArguments + GetResourceString(16240) + arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				RedirectStandardInput = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			var newProcess = new Process
			{
				StartInfo = startInfo,
				EnableRaisingEvents = true
			};
			// Stop never sets Stopped itself, so this handler does it after an exit: it unhooks
			// the readers, disposes the process, cancels pending waits and raises Exited. It does
			// nothing if the state is already Stopped.
			newProcess.Exited += (sender, e) =>
			{
				if (state == ConnectionState.Stopped)
				{
					return;
				}
				newProcess.OutputDataReceived -= OnOutputDataReceived;
				newProcess.ErrorDataReceived -= OnErrorDataReceived;
				newProcess.Dispose();
				Try.Catch(() => cancellation.Cancel());
				state = ConnectionState.Stopped;
				Exited?.Invoke(this, EventArgs.Empty);
			};
			newProcess.OutputDataReceived += OnOutputDataReceived;
			newProcess.ErrorDataReceived += OnErrorDataReceived;
			// Assigned before Start so that Stop and SendCommand reach this instance even if it
			// exits quickly.
			process = newProcess;
			newProcess.Start();
			newProcess.BeginOutputReadLine();
			newProcess.BeginErrorReadLine();
			try
			{
				// The wait ends through the readiness line, which sets Connected, or through
				// cancellation from an exit or a failure marker. Cancellation is swallowed here so
				// the state check below decides the outcome.
				responseReady.Wait(cancellation.Token);
			}
			catch (OperationCanceledException)
			{
			}
			if (state != ConnectionState.Connected)
			{
				throw new Exception(GetResourceString(16302));
			}
			logger.Debug(GetResourceString(16398));
		}

		public void PasswordSet(string password)
		{
			// A null password is sent as an empty string, and logOutput false keeps the reply
			// lines out of the debug log.
			SendCommand(GetResourceString(16414), password ?? "", false);
		}

		public void Stop()
		{
			if (state == ConnectionState.Stopped)
			{
				throw new InvalidOperationException(GetResourceString(16440));
			}
			// Cancelling first makes a SendCommand blocked in its wait return null. Stop takes no
			// lock, so it does not wait for that command.
			cancellation.Cancel();
			// A connected process gets a quit line and may exit on its own, while one that is
			// still starting is killed.
			if (state == ConnectionState.Connected)
			{
				logger.Debug(GetResourceString(16484));
				process.StandardInput.WriteLine(GetResourceString(16506));
			}
			else
			{
				logger.Debug(GetResourceString(16518));
				Try.Catch(() => process.Kill());
			}
			try
			{
				// WaitForExit waits at most 2000 ms. If it throws, a kill is attempted.
				process.WaitForExit(2000);
			}
			catch (Exception)
			{
				Try.Catch(() => process.Kill());
			}
			logger.Debug(GetResourceString(16540));
		}

		public void AccountCreate(string accountName, string server, string userName, string nicName)
		{
			SendCommand(GetResourceString(16556), string.Concat(new string[] { accountName, GetResourceString(16586), server, GetResourceString(16608), userName, GetResourceString(16668), nicName }), true);
		}

		public void AccountSet(string accountName, string server)
		{
			SendCommand(GetResourceString(16692), string.Concat(accountName, GetResourceString(16586), server, GetResourceString(16716)), true);
		}

		public void SetAuthPassword(string password)
		{
			SendCommand(GetResourceString(16754), password ?? "", false);
		}

		public void AccountKeySet(string accountName, string key)
		{
			SendCommand(GetResourceString(16806), string.Concat(accountName, GetResourceString(16852), key, GetResourceString(16880)), true);
		}

		public void AccountPasswordSet(string accountName, string password)
		{
			SendCommand(GetResourceString(16886), string.Concat(accountName, GetResourceString(16926), password, GetResourceString(16952)), false);
		}

		public void AccountUsernameSet(string accountName, string username)
		{
			SendCommand(GetResourceString(16982), string.Concat(accountName, GetResourceString(17022), username), true);
		}

		public void AccountConnect(string accountName)
		{
			SendCommand(GetResourceString(17048), accountName, true);
		}

		public void AccountDisconnect(string accountName)
		{
			SendCommand(GetResourceString(17080), accountName, true);
		}

		public void AccountDetailSet(string accountName, uint maxTCP, uint interval, bool half, bool disableUdp, bool noTrack)
		{
			// The flags fill the format placeholders in the order half, noTrack, disableUdp, which
			// differs from the parameter order.
			SendCommand(GetResourceString(17118), string.Format(GetResourceString(17154), accountName, maxTCP, interval, ToFlag(half), ToFlag(noTrack), ToFlag(disableUdp)), true);
		}

		public Dictionary<string, string> AccountGet(string accountName)
		{
			// Like the other getters, this returns an empty dictionary when the command was
			// cancelled or the response is not accepted by ParseResponse.
			return ParseResponse(SendCommand(GetResourceString(17374), accountName, false));
		}

		public Dictionary<string, string> NicGetSetting(string nicName)
		{
			return ParseResponse(SendCommand(GetResourceString(17398), nicName, false));
		}

		public Dictionary<string, string> AccountStatusGet(string accountName)
		{
			return ParseResponse(SendCommand(GetResourceString(17428), accountName, false));
		}

		public void NicEnable(string nicName)
		{
			SendCommand(GetResourceString(17464), nicName, true);
		}

		/// <summary>
		/// Returns the raw response, which is null if the wait was cancelled.
		/// </summary>
		public CommandResponse NicCreate(string nicName)
		{
			return SendCommand(GetResourceString(17486), nicName, true);
		}

		public void AccountRetrySet(string accountName, int retry, int interval)
		{
			SendCommand(GetResourceString(17508), string.Format(GetResourceString(17542), accountName, retry, interval), true);
		}

		public void AccountStatusHide(string accountName)
		{
			SendCommand(GetResourceString(17600), accountName, true);
		}

		/// <summary>
		/// Only the token source and the event are disposed, not the process, so Stop should come
		/// first.
		/// </summary>
		public void Dispose()
		{
			cancellation.Dispose();
			responseReady.Dispose();
		}

		/// <summary>
		/// When response.ItIWaaAswX() is true, each non-empty line of eHjWvn9USM() is split on '|'.
		/// For example, "Status | Up" yields key "Status" and value "Up". Lines with no bar or with
		/// more than one bar are skipped, and a repeated key keeps its last value.
		/// </summary>
		private static Dictionary<string, string> ParseResponse(CommandResponse response)
		{
			var values = new Dictionary<string, string>();
			if (response != null && response.ItIWaaAswX())
			{
				foreach (string line in response.eHjWvn9USM().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] parts = line.Split(new char[] { '|' });
					if (parts.Length == 2)
					{
						values[parts[0].Trim()] = parts[1].Trim();
					}
				}
			}
			return values;
		}

		private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (string.IsNullOrEmpty(e.Data))
			{
				return;
			}
			logger.ErrorWithSentry(GetResourceString(17638) + e.Data, null, null, null);
		}

		/// <summary>
		/// Runs on the process output thread, concurrently with callers blocked in StartProcess or
		/// SendCommand.
		/// </summary>
		private void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (string.IsNullOrEmpty(e.Data))
			{
				return;
			}
			if (logOutput)
			{
				logger.Debug(GetResourceString(17638) + e.Data);
			}
			// Readiness counts only while the state is Starting and the line exactly matches text
			// built around baseArguments.
			if (state == ConnectionState.Starting && e.Data == string.Concat(GetResourceString(17666), baseArguments, GetResourceString(17720)))
			{
				state = ConnectionState.Connected;
				responseReady.Set();
			}
			// A line echoing the current command starts a fresh buffer, and the echo itself is not
			// stored. Before any command, currentCommand is null and the prefix and suffix are
			// concatenated alone.
			if (e.Data.StartsWith(GetResourceString(17728) + currentCommand + GetResourceString(17754)))
			{
				output = new StringBuilder();
				return;
			}
			// A failure marker wakes StartProcess, which then throws because the state is not
			// Connected, or SendCommand, which then returns null.
			if (e.Data.Contains(GetResourceString(17780)))
			{
				logger.Debug(GetResourceString(17780));
				state = ConnectionState.Failed;
				cancellation.Cancel();
				return;
			}
			// Lines that arrive before any command echo are dropped.
			if (output == null)
			{
				return;
			}
			output.AppendLine(e.Data);
			// Only an exact success line or a line with the error prefix ends a command, and every
			// other line just accumulates.
			if (!e.Data.StartsWith(GetResourceString(17830)) && e.Data != GetResourceString(17890))
			{
				return;
			}
			bool success = e.Data == GetResourceString(17890);
			int code = 0;
			if (!success)
			{
				string[] parts = e.Data.Split(new string[] { GetResourceString(17964) }, StringSplitOptions.None);
				// Code stays 0 unless the error line splits into exactly two parts and the second
				// ends with the suffix. If the second part is "12" plus that suffix, the code
				// becomes 12. Only that shape with a non-numeric remainder is logged.
				if (parts.Length == 2 && parts[1].EndsWith(GetResourceString(17992)) && !int.TryParse(parts[1].Replace(GetResourceString(17992), ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
				{
					logger.ErrorWithSentry(GetResourceString(17998), null, new Dictionary<string, string> { { GetResourceString(18072), e.Data } }, null);
				}
			}
			// The buffered text includes the terminating line.
			lastResponse = new CommandResponse(success, output.ToString(), code);
			responseReady.Set();
		}

		private void EnsureConnected()
		{
			if (state != ConnectionState.Connected)
			{
				throw new InvalidOperationException(GetResourceString(18084));
			}
		}

		/// <summary>
		/// The lock serializes commands, because currentCommand, output and lastResponse hold only
		/// one pending exchange.
		/// </summary>
		private CommandResponse SendCommand(string command, string arguments, bool logOutput = true)
		{
			lock (commandLock)
			{
				EnsureConnected();
				currentCommand = command;
				this.logOutput = logOutput;
				lastResponse = null;
				responseReady.Reset();
				// Carriage returns and line feeds are stripped so the arguments cannot split into
				// extra commands. Null arguments leave only the command and its separator.
				process.StandardInput.WriteLine(command + GetResourceString(9892) + arguments?.Replace("\r", "").Replace("\n", ""));
				try
				{
					// The token is renewed only by StartProcess. After Stop, an exit or a failure
					// marker, every later wait returns at once with cancellation until then.
					responseReady.Wait(cancellation.Token);
					return lastResponse;
				}
				catch (OperationCanceledException)
				{
					return null;
				}
			}
		}

		private static string ToFlag(bool value)
		{
			return value ? GetResourceString(18146) : GetResourceString(18138);
		}

		/// <summary>
		/// Every literal text comes from StringResolver.F0fcaWLdNC by numeric id.
		/// </summary>
		private static string GetResourceString(int id)
		{
			return StringResolver.F0fcaWLdNC(id);
		}
	}
}
