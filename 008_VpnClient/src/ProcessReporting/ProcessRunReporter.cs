/*
 * Runs external commands through ProcessUtils, with all text looked up by id in ResourceStrings.
 * ReportRunState chooses an argument format by its flag and warns on failure; HasExpectedOutput
 * searches another command's output.
 */
using System;
using Calmedor.Common;
using ResourceStore;

namespace ProcessReporting
{
	internal static class ProcessRunReporter
	{
		private static readonly Logger Log = new Logger(GetResourceString(1140), GetResourceString(1172));

		public static void ReportRunState(bool c)
		{
			Log.Debug(GetResourceString(638), c);
			RunAndReport(GetResourceString(714), GetResourceString(732), c);
		}

		private static void RunAndReport(string name, string arguments, bool enabled)
		{
			ProcessRunOutput output = ProcessUtils.Run(GetResourceString(748), enabled ? string.Format(GetResourceString(822), name, arguments) : string.Format(GetResourceString(768), name, arguments));
			// Success needs both no exception and exit code zero; otherwise a warning is built.
			if (output.Exception == null && output.ExitCode == 0)
			{
				return;
			}
			// Concat treats null parts as empty, so output and exception text appear only when
			// present.
			string message = string.Concat(string.Format(GetResourceString(890), enabled, output.ExitCode), !string.IsNullOrWhiteSpace(output.Output) ? string.Format(GetResourceString(1008), output.Output) : null, output.Exception != null ? string.Format(GetResourceString(1038), output.Exception.Message) : null);
			Log.Warn(message, new object[0]);
		}

		public static bool HasExpectedOutput()
		{
			string output = ProcessUtils.Run(GetResourceString(748), GetResourceString(1072)).Output;
			// Null output gives false instead of throwing.
			return output != null && output.Contains(GetResourceString(1110));
		}

		internal static string GetResourceString(int id)
		{
			return (string)ResourceStrings.GetString(id);
		}
	}
}
