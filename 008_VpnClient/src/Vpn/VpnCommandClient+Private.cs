/*
 * Sends one command line to the process and blocks until a reply is published or the shared token
 * is cancelled.
 */
using System;
using Endpoints;

namespace Vpn
{
	internal partial class VpnCommandClient
	{
		private ServerEndpoint ExecuteCommand(string command, string arguments, bool logOutput = true)
		{
			lock (_exitLock)
			{
				CheckRunningState();
				_currentCommand = command;
				_logOutput = logOutput;
				_currentResult = null;
				// Reset happens before writing, so an earlier `Set` cannot release this wait.
				_commandEvent.Reset();

				// Removing CR and LF keeps the arguments on a single input line.
				var safeArguments = arguments == null
					? null
					: arguments.Replace("\r", String.Empty).Replace("\n", String.Empty);
				_vpnclient.StandardInput.WriteLine(command + DecodeString(782) + safeArguments);

				try
				{
					_commandEvent.Wait(_cancel.Token);
				}
				catch (OperationCanceledException)
				{
					return null;
				}

				return _currentResult;
			}
		}
	}
}
