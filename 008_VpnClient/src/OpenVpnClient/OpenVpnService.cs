/*
 * Starts OpenVPN by trying up to three child processes in a fixed order, where each step that
 * fails lets the next one run. The first runs the binary with --show-adapters and is accepted only
 * if a listed adapter id matches a local network interface. Next comes the binary with the
 * configuration file, and last the service executable with "start". Every step reports failure by
 * throwing, and the nested catch blocks in Start turn each throw into the next attempt.
 */
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace OpenVpnClient
{
    class OpenVpnService
    {
        #region fields

        /// <summary>
        /// Static, so one logger under the "Vpn" category serves every instance.
        /// </summary>
        private static readonly Logger Log = new Logger(nameof(OpenVpnService), "Vpn");

        private readonly string configPath;
        private readonly string binaryPath;
        private readonly string servicePath;

        #endregion

        /// <summary>
        /// A null path throws ArgumentNullException, but empty strings are accepted unchecked.
        /// </summary>
        public OpenVpnService(string binaryPath, string servicePath, string configPath)
        {
            this.binaryPath = binaryPath ?? throw new ArgumentNullException(nameof(binaryPath));
            this.servicePath = servicePath ?? throw new ArgumentNullException(nameof(servicePath));
            this.configPath = configPath ?? throw new ArgumentNullException(nameof(configPath));
        }

        /// <summary>
        /// Starts openvpn service process with ovpn configuration file.
        /// If faild, start service.
        /// </summary>
        public void Start()
        {
            try
            {
                Log.Info("Will run openvpn.exe service.");
                RunOpenVpnService();
                Log.Info("OpenVpn.exe service running.");
            }
            catch (Exception ex)
            {
                Log.Warn(string.Format("Could not run OpenVpn service: {0}", ex.Message));
                try
                {
                    StartInteractiveOpenVpn();
                }
                catch (Exception interactiveEx)
                {
                    Log.Warn(string.Format("Could not run OpenVpn interactive: {0}", interactiveEx.Message));
                    StartWindowService();
                    // If the service start fails, its exception propagates.
                }
            }
        }

        /// <summary>
        /// Quotes configPath so a path with spaces reaches the binary as one argument. The working
        /// directory is the folder holding the service executable, not the binary.
        /// </summary>
        public CommandLineParams BuildCommandLineParams()
        {
            CommandLineParams cmd = new CommandLineParams();
            cmd.FileName = binaryPath;
            cmd.Args = "--config \"" + configPath + "\"";
            cmd.WorkingDirectory = Path.GetDirectoryName(servicePath);
            return cmd;
        }

        private void RunOpenVpnService()
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(binaryPath, "--show-adapters")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                process.Start();
                process.WaitForExit();
                string output = process.StandardOutput.ReadToEnd();

                // Lines must be separated by Environment.NewLine exactly. Otherwise the whole
                // output counts as one entry and the length check below throws.
                string[] split = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                if (split.Length < 2)
                {
                    throw new Exception("Openvpn could not run as a interactive service.");
                }
                // The first line is skipped, and each later line contributes its last
                // space-separated word, so lines "A" and "B C D" give the single id "D".
                var ids = split.Skip(1).Select(c => c.Split(' ').Last()).ToList();

                // Succeeds only if some local interface Id equals one of those words; otherwise
                // the throw sends Start to the interactive attempt.
                if (!NetworkInterface.GetAllNetworkInterfaces().Any(ni => ids.Contains(ni.Id)))
                {
                    throw new Exception("Did not start because OpenVpn service was already running.");
                }
            }
        }

        private void StartInteractiveOpenVpn()
        {
            using (Process process = new Process())
            {
                CommandLineParams cmd = BuildCommandLineParams();
                process.StartInfo = new ProcessStartInfo(cmd.FileName, cmd.Args)
                {
                    WorkingDirectory = Path.GetDirectoryName(servicePath),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                Log.Info(string.Format("Will run openvpn.exe interactive: {0}", process.StartInfo.FileName + " " + process.StartInfo.Arguments));

                process.Start();

                // Standard error is read in the background while standard output is drained on
                // this thread, so neither redirected pipe can fill and block the child before it
                // exits.
                var stdErrorTask = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                string stdError = stdErrorTask.Result;
                process.WaitForExit();

                // A nonzero exit code fails whatever the output. With exit code zero, any text on
                // standard error still fails below.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"OpenVpn exited with code {process.ExitCode} and error: {stdError}");
                }

                if (string.IsNullOrEmpty(stdError))
                {
                    Log.Info("OpenVpn interactive started.");
                    return;
                }

                throw new Exception($"OpenVpn exited with code {process.ExitCode} and error: {stdError}");
            }
        }

        private void StartWindowService()
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(servicePath, "start")
                {
                    WorkingDirectory = Path.GetDirectoryName(servicePath),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                Log.Info(string.Format("Ran with commands: {0}", process.StartInfo.FileName + " " + process.StartInfo.Arguments));

                process.Start();
                process.WaitForExit();
                process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();

                // Success needs both exit code zero and an empty standard error. Anything else
                // throws, and Start lets that exception reach its caller.
                if (process.ExitCode == 0 && string.IsNullOrEmpty(error))
                {
                    Log.Info("OpenVpn service started.");
                    return;
                }

                throw new Exception($"OpenVpn exited with code {process.ExitCode} and error: {error}");

            }
        }
    }
}
