/*
 * Runs netsh with the given arguments, warns through the optional logger on a nonzero exit code,
 * rethrows any captured exception, and otherwise returns the output.
 */
using System;
using Calmedor.Common;
using Calmedor.Common.Logging;

namespace ProcessExecution
{
	abstract class ProcessRunner
	{
		public static string RunProcess(string arguments, ILogger logger)
		{
			var output = ProcessHelper.Start("netsh", arguments, logger);

			if (output.ExitCode != 0)
			{
				if (logger != null)
					logger.Warn(string.Format("Error calling \"{1}\", ExitCode: {0}, output: {2}", output.ExitCode, arguments, output.Output));
			}

			// A nonzero exit code alone does not throw, so the caller still gets the output.
			if (output.Exception != null)
				throw output.Exception;

			return output.Output;
		}
	}
}
