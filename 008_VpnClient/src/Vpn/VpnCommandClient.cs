/*
 * Wraps an external command-line client process. `Connect` starts it with all three streams
 * redirected and blocks until the output handler reports startup. After that, each public method
 * sends one command through `ExecuteCommand`, and some parse the reply into a dictionary.
 * `_status` moves from `Idle` to `Starting` to `Running`, or to `Failed`. One cancellation source
 * ends pending waits on a failure line, on process exit, or on `Disconnect`, which either asks the
 * process to quit or kills it.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Endpoints;
using Calmedor.Common;
using Calmedor.Common.Logging;
using JetBrains.Annotations;

namespace Vpn
{
	internal partial class VpnCommandClient : IDisposable
	{
		private readonly String _path;
		private readonly String _directory;

		/// <summary>
		/// Set by the output handler when startup or a command reply completes; both `Connect` and
		/// `ExecuteCommand` wait on it.
		/// </summary>
		private readonly ManualResetEventSlim _commandEvent = new ManualResetEventSlim();
		/// <summary>
		/// Created once and never replaced, so after any cancellation every later wait throws at
		/// once and `ExecuteCommand` returns null.
		/// </summary>
		private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
		private readonly ILogger _logger = LoggerFactory.Get(DecodeString(21254));
		/// <summary>
		/// Serializes `ExecuteCommand`, so the current command, buffer and result belong to one
		/// command at a time.
		/// </summary>
		private readonly object _exitLock = new object();

		private Process _vpnclient;
		private ConnectionState2 _status;
		private String _currentCommand;
		/// <summary>
		/// Null until the first command echo; the output handler ignores reply lines while it is
		/// null.
		/// </summary>
		private StringBuilder _resultSb;
		private ServerEndpoint _currentResult;
		private Boolean _logOutput;

		private enum ConnectionState2
		{
			Idle,
			Starting,
			Running,
			Failed
		}

		/// <summary>
		/// Only stores and checks the paths; no process is started here.
		/// </summary>
		public VpnCommandClient(String path, String directory)
		{
			if (path == null)
				throw new ArgumentNullException(DecodeString(21284));
			_path = path;
			if (directory == null)
				throw new ArgumentNullException(DecodeString(21306));
			_directory = directory;
		}

		[UsedImplicitly]
		public Boolean IsConnected =>
			_status == ConnectionState2.Running;

		[UsedImplicitly]
		public Boolean IsConnecting =>
			_status == ConnectionState2.Failed;

		/// <summary>
		/// Allowed only from `Idle`. Blocks until the output handler marks the client `Running`, or
		/// until cancellation. Throws if startup did not reach `Running`.
		/// </summary>
		public void Connect(String parameters)
		{
			if (_status != ConnectionState2.Idle)
				throw new InvalidOperationException(DecodeString(21340));

			_logger.Debug(DecodeString(21394));
			_status = ConnectionState2.Starting;

			// `_directory` always leads the argument string; a resource separator and `parameters`
			// follow only when `parameters` is non-empty.
			String arguments = String.IsNullOrEmpty(parameters)
				? _directory + DecodeString(21454)
				: _directory + DecodeString(21412) + parameters;

			var process = new Process();
			process.StartInfo = new ProcessStartInfo(_path, arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				RedirectStandardInput = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			// Without this, `Exited` would never fire and cleanup would not run.
			process.EnableRaisingEvents = true;
			process.Exited += new EventHandler((_, __) =>
			{
				if (_status == ConnectionState2.Idle)
				{
					return;
				}

				// Cleanup detaches the handlers, disposes the process, cancels pending waits,
				// returns to `Idle` and then raises `Exited`.
				process.OutputDataReceived -= VpnCommandClient_OutputDataReceived;
				process.ErrorDataReceived -= VpnCommandClient_ErrorDataReceived;
				process.Dispose();
				Try.Catch(() => _cancel.Cancel());
				_status = ConnectionState2.Idle;
				EventHandler handler = Exited;
				handler?.Invoke(this, EventArgs.Empty);
			});
			// Handlers are attached before `Start`, and line events begin only after the
			// `Begin...ReadLine` calls.
			process.OutputDataReceived += new DataReceivedEventHandler(VpnCommandClient_OutputDataReceived);
			process.ErrorDataReceived += new DataReceivedEventHandler(VpnCommandClient_ErrorDataReceived);
			_vpnclient = process;
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			try
			{
				// Cancellation is swallowed here because the `_status` check below decides the
				// outcome: `Failed` or `Idle` both throw.
				_commandEvent.Wait(_cancel.Token);
			}
			catch (OperationCanceledException)
			{
			}

			if (_status != ConnectionState2.Running)
				throw new Exception(DecodeString(21474));

			_logger.Debug(DecodeString(21570));
		}

		public void PasswordSet(String password)
		{
			this.ExecuteCommand(DecodeString(21586), password ?? "", false);
		}

		/// <summary>
		/// Cancels first so that any blocked command wait returns.
		/// </summary>
		public void Disconnect()
		{
			if (_status == ConnectionState2.Idle)
				throw new InvalidOperationException(DecodeString(21612));

			_cancel.Cancel();

			// A running client gets a quit command on its input; a client still starting or failed
			// is killed.
			if (_status == ConnectionState2.Running)
			{
				_logger.Debug(DecodeString(21656));
				_vpnclient.StandardInput.WriteLine(DecodeString(886));
			}
			else
			{
				_logger.Debug(DecodeString(21678));
				Try.Catch(() => _vpnclient.Kill());
			}

			try
			{
				// Waits at most 2000 ms; if the wait throws, the process is killed.
				_vpnclient.WaitForExit(2000);
			}
			catch (Exception)
			{
				Try.Catch(() => _vpnclient.Kill());
			}

			_logger.Debug(DecodeString(21700));
		}

		public void AccountCreate(String accountName, String server, String userName, String nicName)
		{
			// Arguments are joined with resource separators; `ExecuteCommand` later strips any
			// newlines from the result.
			this.ExecuteCommand(DecodeString(21716), String.Concat(new[] { accountName, DecodeString(21746), server, DecodeString(21768), userName, DecodeString(21828), nicName }));
		}

		public void AccountSet(String accountName, String server)
		{
			this.ExecuteCommand(DecodeString(21852), String.Concat(accountName, DecodeString(21746), server, DecodeString(21876)));
		}

		public void SetSecret(String secret)
		{
			this.ExecuteCommand(DecodeString(21914), secret ?? "");
		}

		public void SetOption(String c, String d)
		{
			this.ExecuteCommand(DecodeString(21966), String.Concat(c, DecodeString(22012), d, DecodeString(22040)));
		}

		public void AccountPasswordSet(String accountName, String password)
		{
			// Output logging is off so the reply is not written to the debug log.
			this.ExecuteCommand(DecodeString(22046), String.Concat(accountName, DecodeString(22086), password, DecodeString(22112)), false);
		}

		public void AccountUsernameSet(String accountName, String username)
		{
			this.ExecuteCommand(DecodeString(22142), String.Concat(accountName, DecodeString(22182), username));
		}

		public void AccountConnect(String accountName)
		{
			this.ExecuteCommand(DecodeString(22208), accountName);
		}

		public void AccountDisconnect(String accountName)
		{
			this.ExecuteCommand(DecodeString(22240), accountName);
		}

		public void AccountDetailSet(String accountName, UInt32 maxTCP, UInt32 interval, Boolean half, Boolean disableUdp, Boolean noTrack)
		{
			// The format receives `half`, `noTrack` and `disableUdp` in that order, each rendered
			// by `ToYesNo`.
			this.ExecuteCommand(DecodeString(22278), String.Format(DecodeString(22314), accountName, maxTCP, interval, ToYesNo(half), ToYesNo(noTrack), ToYesNo(disableUdp)));
		}

		/// <summary>
		/// Yields an empty dictionary when the command was cancelled (null result) or the result is
		/// not `IsEncrypted`.
		/// </summary>
		public System.Collections.Generic.Dictionary<String, String> AccountGet(String accountName)
		{
			return ParseKeyValue(this.ExecuteCommand(DecodeString(22534), accountName, false));
		}

		public System.Collections.Generic.Dictionary<String, String> NicGetSetting(String nicName)
		{
			return ParseKeyValue(this.ExecuteCommand(DecodeString(22558), nicName, false));
		}

		public System.Collections.Generic.Dictionary<String, String> AccountStatusGet(String accountName)
		{
			return ParseKeyValue(this.ExecuteCommand(DecodeString(22588), accountName, false));
		}

		public void NicEnable(String nicName)
		{
			this.ExecuteCommand(DecodeString(22624), nicName);
		}

		/// <summary>
		/// Returns the raw result, which is null if the wait was cancelled.
		/// </summary>
		public ServerEndpoint NicCreate(String nicName)
		{
			return this.ExecuteCommand(DecodeString(22646), nicName);
		}

		public void AccountRetrySet(String accountName, int retry, int interval)
		{
			this.ExecuteCommand(DecodeString(22668), String.Format(DecodeString(22702), accountName, retry, interval));
		}

		public void AccountStatusHide(String accountName)
		{
			this.ExecuteCommand(DecodeString(22760), accountName);
		}

		/// <summary>
		/// Releases only the token source and the event; the process is disposed by the exit
		/// handler.
		/// </summary>
		public void Dispose()
		{
			_cancel.Dispose();
			_commandEvent.Dispose();
		}
	}
}
