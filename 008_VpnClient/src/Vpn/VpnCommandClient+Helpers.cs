/*
 * Reads the child process's output and error streams. Each output line moves a small state machine
 * along: it spots startup, starts collecting a reply when the current command is echoed, and ends
 * the reply at a terminal line. At that point it publishes the reply to `_currentResult` and wakes
 * the waiting caller through `_commandEvent`. The file also parses key|value replies into
 * dictionaries and looks up text by numeric resource id.
 */
using Endpoints;
using Calmedor.Common.Logging;
using Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Vpn
{
	internal partial class VpnCommandClient
	{
		/// <summary>
		/// Returns an empty dictionary when the result is null or `IsEncrypted` is false. Otherwise
		/// each line of `Host()` with exactly one '|' becomes a trimmed key and value, so "Name |
		/// vpn1" gives "Name" → "vpn1". Lines with no '|' or with several are skipped, and a
		/// repeated key keeps its last value.
		/// </summary>
		private static Dictionary<string, string> ParseKeyValue(ServerEndpoint result)
		{
			var parsedData = new Dictionary<string, string>();

			if (result != null && result.IsEncrypted())
			{
				var lines = result.Host().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

				foreach (var line in lines)
				{
					var parts = line.Split('|');
					if (parts.Length == 2)
					{
						parsedData[parts[0].Trim()] = parts[1].Trim();
					}
				}
			}

			return parsedData;
		}

		/// <summary>
		/// Empty lines, including the null that marks the end of the stream, are not logged.
		/// </summary>
		private void VpnCommandClient_ErrorDataReceived(Object sender, DataReceivedEventArgs e)
		{
			if (String.IsNullOrEmpty(e.Data))
				return;

			_logger.ErrorWithSentry(DecodeString(22798) + e.Data);
		}

		private void VpnCommandClient_OutputDataReceived(Object sender, DataReceivedEventArgs e)
		{
			if (String.IsNullOrEmpty(e.Data))
				return;

			if (_logOutput)
			{
				_logger.Debug(DecodeString(22798) + e.Data);
			}

			// While `Starting`, one exact line built around `_directory` means the client is up:
			// the state becomes `Running` and the wait in `Connect` is released.
			if (_status == ConnectionState2.Starting && e.Data == DecodeString(22826) + _directory + DecodeString(22880))
			{
				_status = ConnectionState2.Running;
				_commandEvent.Set();
			}

			// The echo of the current command starts a fresh buffer, so earlier lines never reach
			// this command's result.
			if (e.Data.StartsWith(DecodeString(22888) + _currentCommand + DecodeString(22914)))
			{
				_resultSb = new StringBuilder();
				return;
			}

			// The failure marker cancels the shared token, which makes the wait in `Connect` or
			// `ExecuteCommand` throw `OperationCanceledException`.
			if (e.Data.Contains(DecodeString(22940)))
			{
				_logger.Debug(DecodeString(22940));
				_status = ConnectionState2.Failed;
				_cancel.Cancel();
				return;
			}

			// Lines before the first command echo are not collected.
			if (_resultSb == null)
			{
				return;
			}

			_resultSb.AppendLine(e.Data);

			// Only a terminal line, either the exact success line or one with the error prefix,
			// completes the reply; any other line is just buffered.
			if (!e.Data.StartsWith(DecodeString(22990)) && e.Data != DecodeString(23050))
			{
				return;
			}

			bool isOk = e.Data == DecodeString(23050);
			int lineLen = 0;

			// For an error line, the part after the separator, with its suffix removed, is parsed
			// as an integer into `lineLen`. If the line has another shape it stays 0; if parsing
			// fails it also stays 0 and the failure is logged.
			if (!isOk)
			{
				var splits = e.Data.Split(new[] { DecodeString(23124) }, StringSplitOptions.None);
				if (splits.Length == 2 && splits[1].EndsWith(DecodeString(23152)))
				{
					if (!int.TryParse(
						splits[1].Replace(DecodeString(23152), ""),
						NumberStyles.Integer,
						CultureInfo.InvariantCulture,
						out lineLen))
					{
						_logger.ErrorWithSentry(DecodeString(23158), extraInformation: new Dictionary<string, string>
						{
							{DecodeString(23232), e.Data}
						});
					}
				}
			}

			// The buffer is not cleared here, so later lines keep being appended until the next
			// echo replaces it.
			_currentResult = new ServerEndpoint(isOk, _resultSb.ToString(), lineLen);
			_commandEvent.Set();
		}

		/// <summary>
		/// Guard called by `ExecuteCommand` before anything is written to the process.
		/// </summary>
		private void CheckRunningState()
		{
			if (_status != ConnectionState2.Running)
				throw new InvalidOperationException(DecodeString(23244));
		}

		private static String ToYesNo(Boolean value)
		{
			return value ? DecodeString(23306) : DecodeString(23298);
		}

		/// <summary>
		/// Every user-visible and protocol string in the class comes through this lookup by id.
		/// </summary>
		private static String DecodeString(int id)
		{
			return StringResources.GetString(id);
		}
	}
}
