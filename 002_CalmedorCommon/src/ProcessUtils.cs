/*
 * Runs a program with no window and returns its trimmed stdout and stderr text and exit code.
 * After the null check, any failure is stored in the result instead of thrown.
 */
using System;
using System.Diagnostics;

namespace Calmedor.Common
{
	public static class ProcessUtils
	{
		public static ProcessRunOutput Run(string fileName, string arguments)
		{
			if (fileName == null)
			{
				throw new ArgumentNullException(nameof(fileName));
			}

			var startInfo = new ProcessStartInfo(fileName, arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
			};

			var output = new ProcessRunOutput();

			try
			{
				string result;
				using (var process = new Process
				{
					StartInfo = startInfo,
					EnableRaisingEvents = true
				})
				{
					process.Start();

					// Stderr is drained asynchronously while stdout is read, so neither full pipe
					// can stall the child.
					var errorTask = process.StandardError.ReadToEndAsync();
					result = process.StandardOutput.ReadToEnd() + Environment.NewLine + errorTask.Result;
					result = result.Trim();

					output.Output = result;

					process.WaitForExit();
					output.ExitCode = process.ExitCode;
				}
			}
			catch (Exception exception)
			{
				// ExitCode stays 0 here, so callers should check Exception first.
				output.Exception = exception;
			}

			return output;
		}
	}
}
