/*
 * Launches an executable found under the assembly's folder once for each selected mode name. Each
 * command line holds a protocol word, the caller's arguments and that name, and a warning is
 * logged for each launch that fails. The constructor fixes the executable path, and
 * StartProcessWithRetry turns its enum inputs into words through GetArgument and GetAllServices
 * before the loop.
 */
using Calmedor.Common;
using Calmedor.Common.Logging;
using Protocols;
using Tunneling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VpnClient2
{
    class OpenVpnLauncher
    {
        private readonly ILogger _log;
        private readonly string _file;

        public OpenVpnLauncher(string service = "OpenVPN")
        {
            _log = Calmedor.Common.Logging.LoggerFactory.Get(nameof(OpenVpnLauncher));
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // With the default service on a 64-bit OS this gives the assembly folder plus
            // OpenVPN/x64/bin, which ProcessHelper.Start receives as the file to run.
            _file = Path.Combine(directory, service, path, "bin");
        }

        private static string GetArgument(LogSeverity nicProtocol)
        {
            switch (nicProtocol)
            {
                case LogSeverity.UDP:
                    return "udp";
                case LogSeverity.TCP:
                    return "tcp";
                default:
                    // Any value other than UDP or TCP throws here, before any process is started.
                    throw new ArgumentOutOfRangeException(nameof(nicProtocol), nicProtocol, null);
            }
        }

        /// <summary>
        /// Names come out in this fixed order, and a value with none of these flags yields nothing,
        /// so no process is started.
        /// </summary>
        private static IEnumerable<string> GetAllServices(LogCategory nicProtocol)
        {
            if (nicProtocol.HasFlag(LogCategory.Detect))
                yield return "detect";

            if (nicProtocol.HasFlag(LogCategory.UDP))
                yield return "udp";

            if (nicProtocol.HasFlag(LogCategory.TCP))
                yield return "tcp";

            if (nicProtocol.HasFlag(LogCategory.UDPv6))
                yield return "udpv6";

            if (nicProtocol.HasFlag(LogCategory.TCPv6))
                yield return "tcpv6";

            if (nicProtocol.HasFlag(LogCategory.Fallback))
                yield return "fallback";
        }

        public void StartProcessWithRetry(string args, LogSeverity nicProtocol, LogCategory services)
        {
            var ph = GetArgument(nicProtocol);
            ProcessStartOutput result = null;

            foreach (var name in GetAllServices(services))
            {
                // For example, UDP, args "x" and the Detect flag give "udp x detect".
                var cmdline = ph + " " + args + " " + name;

                result = ProcessHelper.Start(_file, cmdline, null);

                // No exception plus exit code 0, 10, 11 or 13 counts as accepted and skips the
                // warning; the loop never breaks, so every selected name is launched either way.
                if (result.Exception is null &&
                    (result.ExitCode == 0 || result.ExitCode == 11 ||
                     result.ExitCode == 10 || result.ExitCode == 13))
                    continue;

                // Null parts add nothing to the string, so a missing exception or empty output is
                // simply left out.
                _log.Warn("Could not start: " + result.ExitCode +
                              (result.Exception is null ? null : ": " + result.Exception) +
                              (string.IsNullOrEmpty(result.Output) ? null : ": " + result.Output));
            }
        }
    }
}
