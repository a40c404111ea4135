/*
 * Makes sure a working TAP adapter exists. It runs the bundled tapinstall.exe from the OpenVPN
 * folder, checks each device the tool lists through WMI, and installs a new device when none
 * qualifies. Execute calls EnsureInstalled, which drives StartProcess and ReadErr. Any failure
 * becomes an InstallerException that carries a fallback command line built from the driver INF
 * path. All paths are fixed in the constructor and never change afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using InstallErrors;

namespace DriverInstall
{
    class NetworkDriverInstaller
    {
        private static readonly Logger LOG = new Logger("Virtual_Ethernet", "OpenVpnInstaller");

        private const string TapInstaller = "tapinstall.exe";

        private readonly string _openVpnPath;
        private readonly string _argsPath;
        private readonly string tap0901;
        private readonly string _installerPath;

        /// <summary>
        /// Both paths are required, and a null throws ArgumentNullException. The INF folder follows
        /// operating-system bitness: argsPath "C:\drv" on 64-bit Windows gives
        /// "C:\drv\Win64\OemWin2k.inf".
        /// </summary>
        public NetworkDriverInstaller(string openVpnPath, string argsPath)
        {
            _openVpnPath = openVpnPath ?? throw new ArgumentNullException("openVpnPath");
            _argsPath = argsPath ?? throw new ArgumentNullException("argsPath");
            _installerPath = System.IO.Path.Combine(_openVpnPath, TapInstaller);
            tap0901 = System.IO.Path.Combine(_argsPath,
                System.IO.Path.Combine(Environment.Is64BitOperatingSystem ? "Win64" : "Win32", "OemWin2k.inf"));
        }

        public void Execute()
        {
            try
            {
                EnsureInstalled();
            }
            catch (Exception ex)
            {
                // Any exception is rethrown with its message kept and the original as inner
                // exception. The attached command names InfInstaller.exe beside the running
                // assembly, with the quoted INF path as its single argument and the OpenVPN folder
                // as working directory.
                throw new InstallerException(
                    ex.Message,
                    ex,
                    new CommandLineParams
                    {
                        FileName = System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                            "InfInstaller.exe"
                        ),
                        Args = '"' + tap0901 + '"',
                        WorkingDirectory = _openVpnPath
                    });
            }
        }

        /// <summary>
        /// Runs at most two listing passes. A pass returns as soon as any listed device reports
        /// NetConnectionStatus 2; otherwise it tries the install up to twice and starts the next
        /// pass. A non-zero listing exit, or two passes without a usable device, ends in the
        /// exception at the bottom.
        /// </summary>
        private void EnsureInstalled()
        {
            var adapters = new List<string>();
            var listAttempts = 2;
            while (listAttempts-- > 0)
            {
                LOG.Info("Working tap0901 detected, enabling it...");

                var info = StartProcess("/c netsh interface set interface Local_Area_Connection enable", out var output, out var error);
                // Stderr is logged before the exit code is checked, so the tool's messages appear
                // even when the pass stops.
                ReadErr(error, TapInstaller);
                if (info.ExitCode != 0)
                    break;

                adapters.Clear();
                while (output.Peek() != -1)
                {
                    var line = output.ReadLine();
                    LOG.Info(line);
                    // The first 38 characters of each line serve as the WMI DeviceID; a shorter
                    // line throws here, outside the catch below.
                    var os = line.Substring(0, 38);

                    try
                    {
                        using (var mgmtObj = new ManagementObject("root\\CIMV2", "Win32_NetworkAdapter.DeviceID = '" + os + "'", null))
                        {
                            // Devices with another status, or whose status WMI cannot read, are
                            // logged and skipped; the using block still disposes the object on
                            // continue.
                            if (Convert.ToUInt16(mgmtObj["NetConnectionStatus"]) != 2)
                            {
                                LOG.Warn(string.Format("LAC{0} status: {1}", os, mgmtObj["NetConnectionStatus"]));
                                continue;
                            }
                        }
                    }
                    catch (ManagementException mex)
                    {
                        LOG.Error("Couldn't check status for LAC" + os + ": " + mex.Message, null);
                        continue;
                    }

                    adapters.Add(os);
                }

                if (adapters.Count != 0)
                {
                    LOG.Info("Selected " + adapters.Count);
                    return;
                }

                LOG.Info("Force installing new TAP");
                var installAttempts = 2;
                while (installAttempts-- > 0)
                {
                    LOG.Info("Installing new TAP");
                    var install = StartProcess("/add", out output, out error);
                    ReadErr(error, TapInstaller);
                    if (install.ExitCode == 0)
                    {
                        // On success, the first 38 characters of the whole output are logged as
                        // the new device's identifier, and the install loop stops.
                        var guid = output.ReadToEnd().Substring(0, 38);
                        LOG.Info("Installed new TAP " + guid + ".");
                        break;
                    }

                    LOG.Error("Installing new TAP failed", null);
                }
            }

            throw new Exception("Force installing new TAP");
        }

        /// <summary>
        /// Runs the bundled tool with both output streams redirected. Both are read to their end,
        /// stderr in the background, before it waits for the exit, so a tool that fills a pipe
        /// cannot block; callers read the output from the two readers afterwards.
        /// </summary>
        private Process StartProcess(string args, out TextReader output, out TextReader error)
        {
            var process = new Process();
            var i = new ProcessStartInfo(_installerPath, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            process.StartInfo = i;
            process.Start();
            var errorTask = process.StandardError.ReadToEndAsync();
            output = new StringReader(process.StandardOutput.ReadToEnd());
            error = new StringReader(errorTask.Result);
            process.WaitForExit();
            return process;
        }

        private void ReadErr(TextReader error, string info)
        {
            // Logs each remaining stderr line prefixed with the given name; an empty reader logs
            // nothing.
            while (error.Peek() != -1)
            {
                LOG.Error(info + " " + error.ReadLine(), null);
            }
        }
    }
}
