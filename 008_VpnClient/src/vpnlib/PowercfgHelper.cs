/*
 * Runs an external program, named in the string table, to change one power setting and to query
 * state. AllowSleepWhenRasManActive passes fixed subgroup and setting names to ExecutePowercfg,
 * which builds the arguments, runs the program through ProcessHelper and logs a warning instead of
 * throwing on failure. CheckRasManActive runs the same program with other arguments and searches
 * its output for a marker.
 */
using System;
using Calmedor.Common;
using Calmedor.Common.Logging;

namespace Calmedor.VpnLib
{
    public abstract class PowercfgHelper
    {
        private static readonly Logger Log = new Logger(StringTable.Get(1122), StringTable.Get(1154));

        public static void AllowSleepWhenRasManActive(bool allow)
        {
            Log.Debug(string.Format(StringTable.Get(690), allow));
            ExecutePowercfg(StringTable.Get(766), StringTable.Get(784), allow);
        }

        private static void ExecutePowercfg(string subgroup, string setting, bool allow)
        {
            string fileName = StringTable.Get(800);
            string arguments;
            // Allowing adds one extra trailing argument part, while disallowing ends the command
            // after the setting name.
            if (allow)
            {
                arguments = string.Concat(new[]
                {
                    StringTable.Get(820), subgroup, StringTable.Get(860), setting, StringTable.Get(866)
                });
            }
            else
            {
                arguments = string.Concat(StringTable.Get(820), subgroup, StringTable.Get(860), setting);
            }

            ProcessStartOutput output = ProcessHelper.Start(fileName, arguments, (ILogger)null);

            // Success needs both no start exception and exit code zero.
            if (output.Exception == null && output.ExitCode == 0)
            {
                return;
            }

            string message = string.Format(StringTable.Get(884), allow, output.ExitCode);
            // Absent parts stay null, which string.Concat treats as empty, so the warning carries
            // only what exists.
            string outputPart = string.IsNullOrWhiteSpace(output.Output)
                ? null
                : string.Concat(StringTable.Get(1002), output.Output);
            string exceptionPart = output.Exception != null
                ? string.Concat(StringTable.Get(1026), output.Exception.Message)
                : null;

            Log.Warn(string.Concat(message, outputPart, exceptionPart));
        }

        internal static bool CheckRasManActive()
        {
            // Returns true only when the output contains the marker, matched case-sensitively and
            // ordinally.
            return ProcessHelper.Start(StringTable.Get(800), StringTable.Get(1054), (ILogger)null)
                .Output
                .Contains(StringTable.Get(1092));
        }
    }
}
