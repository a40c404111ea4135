/*
 * Holds one process run's result: combined text, exit code, and any caught exception.
 */
using System;
namespace Calmedor.Common
{
	public class ProcessRunOutput
	{
		public ProcessRunOutput()
		{
			this.Output = string.Empty;
		}

		public string Output { get; internal set; }
		public int ExitCode { get; internal set; }
		public Exception Exception { get; internal set; }
	}
}
