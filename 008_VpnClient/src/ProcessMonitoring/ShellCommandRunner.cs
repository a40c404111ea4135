/*
 * Makes sure a network adapter named by adapterName is present by running the tool at toolPath and
 * comparing the interface ids it prints with the machine's network interfaces. Run is the entry
 * point. It calls EnsureAdapterInstalled, which alternates listing and installing through RunTool,
 * logs each run's stderr through LogStandardError, and matches ids with InterfaceFilter. Any
 * failure leaves Run as a CommandFailedException carrying a command line built from the fields.
 */
namespace ProcessMonitoring
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Text;
    using Calmedor.Common.Logging;
    using Calmedor.ComLib;
    using mdrk5E7CweBxMwX0igQ;
    using NetworkLogging;
    using Resources;

    internal class ShellCommandRunner
    {
        private readonly ILogger logger;
        private readonly string workingDirectory;
        private readonly string arguments;
        private readonly string toolPath;
        private readonly string adapterArguments;
        private readonly string adapterName;

        public void Run()
        {
            try
            {
                this.EnsureAdapterInstalled();
            }
            catch (Exception ex)
            {
                var commandLine = new CommandLineParams();
                // The reported file name is a resource-named file beside the executing assembly,
                // not toolPath. Args and WorkingDirectory come from the fields.
                commandLine.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), GetResourceString(25096));
                commandLine.Args = this.arguments;
                commandLine.WorkingDirectory = this.workingDirectory;
                // The original exception is kept as the inner exception. A short output line and
                // the final not-installed exception both reach callers as this one type.
                throw new CommandFailedException(ex.Message, ex, commandLine);
            }
        }

        private void EnsureAdapterInstalled()
        {
            var installed = false;
            // There are two rounds of check-then-install. Each round lists ids and counts matches;
            // if none match, it tries installing up to twice, and the next round checks again. If
            // the second round still finds no match, installed stays false and the method throws,
            // even when the last install exited with 0.
            var attempts = 2;
            while (attempts-- > 0)
            {
                var filter = new InterfaceFilter();
                this.logger.Info(GetResourceString(25132) + this.adapterName + GetResourceString(25188));
                var process = this.RunTool(GetResourceString(25210) + this.adapterArguments, out var output, out var error);
                this.LogStandardError(error, GetResourceString(24832));
                if (process.ExitCode != 0)
                {
                    this.logger.Error(string.Format(GetResourceString(25238), process.ExitCode), null);
                    // A non-zero exit from the listing command ends the loop at once with
                    // installed still false, so the method throws without trying to install.
                    break;
                }

                // A fresh list each round means ids from an earlier listing cannot produce a
                // match.
                filter.AllowedInterfaceIds = new List<string>();
                while (output.Peek() != -1)
                {
                    var line = output.ReadLine();
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    // Only the first 38 characters of each non-empty line are kept. A shorter line
                    // throws ArgumentOutOfRangeException, which Run wraps.
                    filter.AllowedInterfaceIds.Add(line.Substring(0, 38));
                }

                // Counts the interfaces returned by NetworkLogger.fO3y5cGuhw whose Id exactly
                // equals a listed id, using case-sensitive List.Contains. For example, two listed
                // ids that are both present on the machine give a count of 2.
                var count = ((IEnumerable<NetworkInterface>)NetworkLogger.fO3y5cGuhw()).Count(filter.Matches);
                if (count > 0)
                {
                    installed = true;
                    this.logger.Info(string.Format(GetResourceString(25284), this.adapterName, count));
                    break;
                }

                this.logger.Info(GetResourceString(25374) + this.adapterName + GetResourceString(25404));
                var installAttempts = 2;
                while (installAttempts-- > 0)
                {
                    this.logger.Info(GetResourceString(25428) + this.adapterName + GetResourceString(25478));
                    process = this.RunTool(GetResourceString(25500) + this.adapterArguments, out output, out error);
                    this.LogStandardError(error, GetResourceString(24832));
                    if (process.ExitCode == 0)
                    {
                        // The id is only logged. Success here does not set installed, so the next
                        // outer round must confirm the adapter by listing.
                        var interfaceId = output.ReadToEnd().Substring(0, 38);
                        this.logger.Info(this.adapterName + GetResourceString(25532) + interfaceId + GetResourceString(25554));
                        break;
                    }

                    this.logger.Error(string.Format(GetResourceString(25602), this.adapterName, process.ExitCode), null);
                }
            }

            if (!installed)
            {
                throw new Exception(GetResourceString(25374) + this.adapterName + GetResourceString(25404));
            }
        }

        private Process RunTool(string commandArguments, out TextReader output, out TextReader error)
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo(this.toolPath, commandArguments)
                            {
                                CreateNoWindow = true,
                            };
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            process.StartInfo = startInfo;
            // Both redirected streams are read to their end, stderr in the background, before
            // WaitForExit, so output large enough to fill a pipe buffer cannot block the child.
            process.Start();
            var errorTask = process.StandardError.ReadToEndAsync();
            output = new StringReader(process.StandardOutput.ReadToEnd());
            error = new StringReader(errorTask.Result);
            process.WaitForExit();
            // The process has already exited here, so callers can read ExitCode directly.
            return process;
        }

        private void LogStandardError(TextReader error, string prefix)
        {
            // Logs stderr before stdout is read, so every error line is logged even when the
            // exit code is zero.
            while (error.Peek() != -1)
            {
                this.logger.Error(prefix + GetResourceString(25694) + error.ReadLine(), null);
            }
        }

        internal static string GetResourceString(int id)
        {
            // The result is cast explicitly, so a non-string value throws InvalidCastException.
            return (string)StringResources.GetString(id);
        }

        private sealed class InterfaceFilter
        {
            public List<string> AllowedInterfaceIds;

            internal bool Matches(NetworkInterface networkInterface)
            {
                // AllowedInterfaceIds must be assigned before Matches runs, or this throws.
                // EnsureAdapterInstalled assigns it before counting.
                return this.AllowedInterfaceIds.Contains(networkInterface.Id);
            }
        }
    }
}
