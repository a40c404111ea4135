/*
 * Runs an OpenVPN client process for one connection and turns what it reports into connection
 * state changes. BeginConnect writes credentials, a management password and a rewritten
 * configuration into temporary files, starts openvpn.exe on that configuration, and then polls the
 * process over a local management socket on a background task. That task reports Connected once a
 * given state line appears and the adapter and routes are set up. Standard output is scanned for
 * an authentication failure and for the adapter name, whose GUID is kept for split tunnelling.
 * Disconnect, Stop and AbortIfRequested share disconnectReason as the stop signal, and the process
 * Exited handler cleans up and then either reconnects or reports Disconnected.
 */
using Calmedor.Common;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.VpnLib.Helpers;
using Calmedor.VpnLib.Vpn;
using Commands;
using Configurations;
using Connections2;
using Management;
using NetworkAdapters;
using ProcessMonitoring;
using Protocols;
using Resources;
using Routing;
using Tunneling;
using VpnClient2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VpnConnections
{
    internal class OpenVpnConnection : VpnConnectionBase
    {
        /// <summary>
        /// Prefixes matched case-insensitively at the start of a standard output line; the text
        /// after the matched prefix, up to a marker, is taken as the adapter name.
        /// </summary>
        private static readonly string[] DeviceFilenames = {"tap0901", "tap0101"};
        /// <summary>
        /// Shared by all instances and cast back to Random when a port is drawn from the configured
        /// range.
        /// </summary>
        private static readonly object Rng = new Random();

        /// <summary>
        /// Set by the monitoring task and disposed by the Exited handler; CloseConnection uses it
        /// to ask the process to stop before falling back to killing it.
        /// </summary>
        private ManagementConnection managementConnection;
        /// <summary>
        /// GUID of the adapter named in the process output; it is used when no adapter index is
        /// available after connecting.
        /// </summary>
        private string adapterGuid;
        /// <summary>
        /// Non-null once a stop was requested; AbortIfRequested and the monitoring task treat it as
        /// the signal to end, and the Exited handler reports it, or Unknown when it is null.
        /// </summary>
        private DisconnectReason? disconnectReason;
        /// <summary>
        /// True once process.Start succeeds; Disconnect then leaves the final Disconnected
        /// notification to the Exited handler.
        /// </summary>
        private bool processStarted;
        /// <summary>
        /// Holds the started Process so CloseConnection can kill it.
        /// </summary>
        private object state;
        /// <summary>
        /// When set, the Exited handler calls BeginConnect again with the same configuration
        /// instead of reporting Disconnected.
        /// </summary>
        private bool reconnectRequested;
        private readonly OpenVpnLauncher launcher;
        /// <summary>
        /// Static and written by BeginConnect, so it is shared by all instances and the static
        /// version check needs a connection attempt to have set it first.
        /// </summary>
        private static string openVPNPath;

        public override VpnProtocol Protocol => VpnProtocol.OpenVPN;

        /// <summary>
        /// Disconnect runs only on explicit disposal, after the base class has disposed, and is
        /// called through Try.Catch.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing) return;
            Try.Catch(() => Disconnect(false));
        }

        /// <summary>
        /// Resets per-attempt state, prepares the files and the process, and returns once
        /// openvpn.exe has started; progress is reported later by the monitoring task and the
        /// Exited handler. Throws if the process cannot be started, after the temporary files are
        /// removed.
        /// </summary>
        internal void BeginConnect(VpnConfiguration conf)
        {
            if (conf == null)
                throw new ArgumentNullException(nameof(conf));

            // Clearing the stop reason first means a stop from an earlier attempt does not abort
            // this one; the AbortIfRequested checks below see only stops requested after this
            // point.
            disconnectReason = null;
            SetState(ConnectionState.Connecting);
            processStarted = false;
            reconnectRequested = false;

            // The folder is chosen by operating system bitness, not process bitness, so a 32-bit
            // host on 64-bit Windows still uses the x64 folder.
            var libraryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), StringResources.GetString(10328));
            var platformPath = Path.Combine(libraryPath, Environment.Is64BitOperatingSystem ? "x64" : "x86");
            openVPNPath = Path.Combine(platformPath, "openvpn.exe");
            new ShellCommandRunner(conf.GetOpenVpnSettings().Adapter, platformPath, Path.Combine(libraryPath, StringResources.GetString(7230))).Run();

            // Cleared before the process starts so a GUID from an earlier attempt is not reused;
            // OpenVPN_OutputDataReceived fills it in again.
            adapterGuid = null;
            if (AbortIfRequested())
                return;

            // Free local port for the management interface, which the monitoring task later
            // connects to on the loopback address.
            var localPort = NetworkHelper.GetFreePort();
            // GetTempFileName creates each file, so the three paths exist on disk from here on and
            // are deleted on every exit path below.
            var authFilePath = Path.GetTempFileName();
            var credentials = conf.GetCredentials();
            File.WriteAllLines(authFilePath, new[] {credentials.UserName, credentials.Password});
            var configFilePath = Path.GetTempFileName();
            var connectionName = Path.GetTempFileName();
            // A fresh GUID per attempt serves as the management password; it is written to a file
            // for the process and later sent by the monitoring task.
            var managementPassword = Guid.NewGuid().ToString();
            File.WriteAllText(connectionName, managementPassword);

            var openVpnConf = conf.GetOpenVpnSettings();
            // The configuration text is split into trimmed, non-blank lines so options can be
            // replaced line by line before it is written back.
            var configLines = openVpnConf.Configuration
                .Split(new[] {StringResources.GetString(25858)}, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();

            // Random.Next excludes its upper bound, so a range of (1000, 1005) yields 1000 to
            // 1004; without random choice the lower bound is used.
            var port = openVpnConf.ChooseRandomPort
                ? ((Random)Rng).Next(openVpnConf.PortRange.Item1, openVpnConf.PortRange.Item2)
                : openVpnConf.PortRange.Item1;

            // Removes every line that begins with the key, case-insensitively, then appends key,
            // separator and value, trimmed; a null value leaves just the key. A key that is the
            // start of another option's name also removes that option's lines.
            Action<string, string> setOption = (key, value) =>
            {
                configLines.RemoveAll(line => line.StartsWith(key, StringComparison.OrdinalIgnoreCase));
                configLines.Add((key + StringResources.GetString(782) + value).Trim());
            };

            setOption(StringResources.GetString(25864), null);
            // The password file path goes through the same character replacement as the
            // credentials file path below before it is embedded in the option value.
            setOption(StringResources.GetString(25906), string.Format(StringResources.GetString(25930), IPAddress.Loopback, localPort, connectionName.Replace(StringResources.GetString(6346), StringResources.GetString(25960))));
            setOption(StringResources.GetString(25968), authFilePath.Replace(StringResources.GetString(6346), StringResources.GetString(25960)));
            setOption(StringResources.GetString(26000), null);
            // The udp setting selects one transport string and any other protocol value selects
            // the other.
            setOption(StringResources.GetString(26028), openVpnConf.Protocol == OpenVpnProtocol.Udp ? StringResources.GetString(26052) : StringResources.GetString(26042));
            setOption(StringResources.GetString(26062), string.Format(StringResources.GetString(26078), Connection.RemoteAddress, port));
            // This option is set again below with another value when included or excluded
            // addresses exist, and setOption makes that later value replace this one.
            setOption(StringResources.GetString(26096), StringResources.GetString(26122));
            setOption(StringResources.GetString(26168), StringResources.GetString(26190));
            setOption(StringResources.GetString(26198), StringResources.GetString(26222));

            if (openVpnConf.Adapter == OpenVpnAdapter.Wintun)
                setOption(StringResources.GetString(26240), StringResources.GetString(24970));

            // Split-tunnel mode also changes how the adapter is found after connecting: the index
            // lookup is skipped and the GUID from the process output is used.
            var useSplitTunnel = false;
            if (conf.GetSplitTunnelMode() != SplitTunnelMode.None)
            {
                setOption(StringResources.GetString(26272), StringResources.GetString(26308));
                useSplitTunnel = true;
            }

            // Lines with this prefix are removed without a replacement.
            configLines.RemoveAll(line => line.StartsWith(StringResources.GetString(32464), StringComparison.OrdinalIgnoreCase));

            var includedIps = conf.GetIncludedAddresses();
            var excludedIps = conf.GetExcludedAddresses();
            // The option is replaced when either list is not reported empty by IsEmptyOrWithNulls.
            if (!CollectionExtensions.IsEmptyOrWithNulls(includedIps) || !CollectionExtensions.IsEmptyOrWithNulls(excludedIps))
                setOption(StringResources.GetString(26096), StringResources.GetString(26320));

            File.WriteAllLines(configFilePath, configLines);

            // Output and error are redirected as UTF-8 so the handlers below receive them line by
            // line; the configuration path is quoted so a path with spaces reaches the process as
            // one argument.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(openVPNPath, "\"" + Path.GetFullPath(configFilePath) + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                }
            };

            // On process exit the stream handlers are detached, the three temporary files removed
            // and the management connection disposed before choosing between reconnect and final
            // disconnect.
            process.Exited += (sender, args) =>
            {
                process.OutputDataReceived -= OpenVPN_OutputDataReceived;
                process.ErrorDataReceived -= OpenVPN_ErrorDataReceived;
                process.Dispose();
                IOHelper.SafeDelete(configFilePath);
                IOHelper.SafeDelete(authFilePath);
                IOHelper.SafeDelete(connectionName);

                var management = managementConnection;
                if (management != null)
                    management.Dispose();

                // A reconnect request from the monitoring task arrives here after CloseConnection
                // has ended the process; the new attempt reuses the same configuration object.
                if (reconnectRequested)
                {
                    try
                    {
                        BeginConnect(conf);
                    }
                    catch (Exception ex)
                    {
                        // A failed restart is reported as Disconnected: CommandFailedException
                        // becomes ApiError with its error info serialized into Extra,
                        // VpnConnectException becomes Unknown, and anything else Error.
                        var reason = DisconnectReason.Error;
                        string extra = null;
                        var commandFailed = ex as CommandFailedException;
                        if (commandFailed != null)
                        {
                            reason = DisconnectReason.ApiError;
                            extra = JsonHelper.SerializeToString(commandFailed.ToErrorInfo());
                        }
                        else if (ex is VpnConnectException)
                        {
                            reason = DisconnectReason.Unknown;
                        }

                        OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
                        {
                            DisconnectReason = reason,
                            Message = ex.Message,
                            Extra = extra
                        });
                    }
                    return;
                }

                // Without a reconnect, the recorded stop reason is reported, or Unknown when the
                // process exited without one being set.
                OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
                {
                    DisconnectReason = disconnectReason.GetValueOrDefault(DisconnectReason.Unknown)
                });
            };

            // Exited is raised only with EnableRaisingEvents set.
            process.EnableRaisingEvents = true;
            process.OutputDataReceived += OpenVPN_OutputDataReceived;
            process.ErrorDataReceived += OpenVPN_ErrorDataReceived;

            // A stop requested during setup ends here before the process runs, so the Exited
            // handler never fires and the files are removed directly.
            if (AbortIfRequested())
            {
                process.Dispose();
                IOHelper.SafeDelete(configFilePath);
                IOHelper.SafeDelete(authFilePath);
                IOHelper.SafeDelete(connectionName);
                return;
            }

            GetLogger().Debug(StringResources.GetString(26364) + process.StartInfo.FileName);
            try
            {
                // If Start throws, the files are deleted and the exception reaches the caller with
                // processStarted still false.
                process.Start();
            }
            catch
            {
                process.Dispose();
                IOHelper.SafeDelete(configFilePath);
                IOHelper.SafeDelete(authFilePath);
                IOHelper.SafeDelete(connectionName);
                throw;
            }
            // Stored before reading begins so CloseConnection can kill the process; the
            // asynchronous reads can only begin after Start.
            state = process;
            processStarted = true;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Runs as a long-running task so its blocking reads and 200 ms sleeps do not hold a
            // pool thread.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    ManagementConnection management;
                    // Assigned to the field so CloseConnection and the Exited handler can reach
                    // it, while the loop uses the local copy.
                    managementConnection = management = new ManagementConnection(IPAddress.Loopback, localPort);
                    GetLogger().Debug(string.Format(StringResources.GetString(31730), localPort));
                    var states = new Dictionary<string, string>();
                    var stopwatch = new Stopwatch();

                    // Once the password is sent, its file is deleted without waiting for process
                    // exit.
                    if (management.IsConnected())
                    {
                        management.Send(managementPassword);
                        IOHelper.SafeDelete(connectionName);
                    }

                    // Each pass sends a request, reads one response and handles every line in it;
                    // the loop ends when the connection drops or a stop is requested.
                    while (management.IsConnected())
                    {
                        if (AbortIfRequested())
                            return;

                        if (!management.Send(StringResources.GetString(31788)))
                            GetLogger().Warn(StringResources.GetString(31802));

                        var response = management.ReadLine();
                        if (AbortIfRequested())
                            return;

                        if (!string.IsNullOrEmpty(response))
                        {
                            var lines = response.Split(new[] {StringResources.GetString(31866)}, StringSplitOptions.RemoveEmptyEntries);
                            for (var i = 0; i < lines.Length; i++)
                            {
                                var line = lines[i];
                                // This line triggers sending username and password, after one
                                // further line is read and discarded. The stopwatch then measures
                                // how long the process stays in a later state after credentials
                                // were given.
                                if (line == StringResources.GetString(31874))
                                {
                                    management.ReadLine();
                                    if (!management.Send(StringResources.GetString(31956) + conf.GetCredentials().UserName))
                                        GetLogger().Warn(StringResources.GetString(31992));
                                    if (!management.Send(StringResources.GetString(32062) + conf.GetCredentials().Password))
                                        GetLogger().Warn(StringResources.GetString(32098));
                                    GetLogger().Debug(StringResources.GetString(32168));
                                    stopwatch = Stopwatch.StartNew();
                                    continue;
                                }

                                // The second comma-separated field is the state name; lines
                                // without a comma are ignored.
                                var parts = line.Split(',');
                                if (parts.Length <= 1)
                                    continue;

                                // Only the first line per state name is stored, so a later line
                                // that differs from it counts as changed and is logged on every
                                // pass where it appears.
                                var changed = false;
                                string previous;
                                if (states.TryGetValue(parts[1], out previous))
                                {
                                    if (previous != line)
                                        changed = true;
                                }
                                else
                                {
                                    states[parts[1]] = line;
                                    changed = true;
                                }

                                if (changed)
                                    GetLogger().Debug(StringResources.GetString(32206) + line);

                                var stateName = parts[1];
                                // If the state is already Connected the line is skipped, so the
                                // adapter, routes and launcher are set up once per transition to
                                // Connected.
                                if (stateName == StringResources.GetString(32240))
                                {
                                    stopwatch.Stop();
                                    if (GetState() == ConnectionState.Connected)
                                        continue;

                                    try
                                    {
                                        NetworkAdapter adapter = null;
                                        int? adapterIndex = null;
                                        // Outside split-tunnel mode the index comes from the
                                        // version check; when that yields null, or in split-tunnel
                                        // mode, the GUID from the output is used, and with neither
                                        // the attempt fails.
                                        if (!useSplitTunnel)
                                            adapterIndex = Is64BitPackedIntegerSignExtended();

                                        if (adapterIndex.HasValue)
                                            adapter = new NetworkAdapter(adapterIndex.Value);
                                        else if (adapterGuid != null)
                                            adapter = new NetworkAdapter(adapterGuid);

                                        if (AbortIfRequested())
                                            return;

                                        if (adapter == null)
                                            throw new Exception(StringResources.GetString(32320));
                                        Connection.NetworkAdapters.Add(adapter);

                                        adapter.ApplyRoutes(includedIps, IpVersion.V4);
                                        adapter.ApplyRoutes(excludedIps, IpVersion.V6);

                                        if (AbortIfRequested())
                                            return;

                                        // The launcher call runs in the background and is not
                                        // awaited, so Connected is reported without waiting for
                                        // it.
                                        Task.Run(() => launcher.StartProcessWithRetry(adapter.AdapterGuid(), LogSeverity.Info, LogCategory.OpenVpn));
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure in adapter or route setup stops with Error
                                        // and ends the monitoring task without reporting
                                        // Connected.
                                        GetLogger().ErrorWithSentry(StringResources.GetString(31528), ex);
                                        Stop(DisconnectReason.Error);
                                        return;
                                    }

                                    OnStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
                                }
                                else if (stateName == StringResources.GetString(32262))
                                {
                                    // If this state is still seen more than 10 seconds after
                                    // credentials were sent, say at 10.4 s, the process is closed
                                    // with reconnectRequested set and the Exited handler starts a
                                    // fresh attempt.
                                    if (stopwatch.IsRunning && stopwatch.Elapsed.TotalSeconds > 10d)
                                    {
                                        stopwatch.Stop();
                                        GetLogger().Warn(StringResources.GetString(32378));
                                        reconnectRequested = true;
                                        CloseConnection();
                                    }
                                }
                                else if (stateName == StringResources.GetString(32286) || stateName == StringResources.GetString(32298))
                                {
                                    // Stopping the timer here keeps the reconnect check above from
                                    // firing until credentials are sent again.
                                    stopwatch.Stop();
                                }
                            }
                        }

                        // Poll interval between management requests.
                        Thread.Sleep(200);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions after a stop was requested are not logged; any others are logged
                    // as errors.
                    if (!disconnectReason.HasValue)
                        GetLogger().Error(StringResources.GetString(32432), ex);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// When asyncDisconnect is false, Stop raises Disconnecting first. If the process never
        /// started, no Exited event follows, so Disconnected is raised here directly.
        /// </summary>
        public override void Disconnect(bool asyncDisconnect)
        {
            if (GetState() == ConnectionState.Disconnected)
                return;

            Stop(DisconnectReason.UserRequest, !asyncDisconnect);
            if (processStarted)
                return;

            OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
            {
                DisconnectReason = DisconnectReason.UserRequest
            });
        }

        /// <summary>
        /// Checked at each stage of BeginConnect and the monitoring task; once a reason is set it
        /// closes the connection and tells the caller to return.
        /// </summary>
        private bool AbortIfRequested()
        {
            if (!disconnectReason.HasValue)
                return false;
            CloseConnection();
            return true;
        }

        /// <summary>
        /// Asks the process to stop over the management connection; a missing or dropped connection
        /// or a failed send falls through to killing the stored process, and exceptions from Kill
        /// are logged, not rethrown.
        /// </summary>
        private void CloseConnection()
        {
            GetLogger().Debug(StringResources.GetString(26416));
            try
            {
                if (managementConnection == null || !managementConnection.IsConnected() || !managementConnection.Send(StringResources.GetString(26482)))
                    throw new Exception(StringResources.GetString(26514));
                GetLogger().Debug(StringResources.GetString(26582));
            }
            catch (Exception ex)
            {
                GetLogger().Error(StringResources.GetString(26664), ex);
                try
                {
                    GetLogger().Debug(StringResources.GetString(26708));
                    var proc = state as Process;
                    if (proc != null)
                        proc.Kill();
                    GetLogger().Debug(StringResources.GetString(26774));
                }
                catch (Exception killException)
                {
                    GetLogger().Error(StringResources.GetString(26856), killException);
                }
            }
        }

        /// <summary>
        /// Each non-blank line on standard error is logged through ErrorWithSentry.
        /// </summary>
        private void OpenVPN_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;
            GetLogger().ErrorWithSentry(StringResources.GetString(26892) + e.Data, null);
        }

        /// <summary>
        /// Runs for each standard output line and watches for an authentication failure and for the
        /// line naming the adapter.
        /// </summary>
        private void OpenVPN_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;

            var line = e.Data;
            // Lines with this prefix are dropped before logging.
            if (line.StartsWith(StringResources.GetString(26916)))
                return;

            GetLogger().Debug(StringResources.GetString(26892) + line);
            // AUTH_FAILED, matched case-sensitively anywhere in the line, stops the connection
            // with AuthFailed, which the Exited handler later reports.
            if (e.Data.Contains("AUTH_FAILED"))
            {
                Stop(DisconnectReason.AuthFailed);
                return;
            }

            var pattern = DeviceFilenames.FirstOrDefault(p => line.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            if (pattern == null)
                return;

            // The name runs from the end of the matched prefix to the last occurrence of the
            // marker: with a 7-character prefix and the marker at index 20 it is 13 characters
            // long, and a missing marker gives a negative length so the line is ignored.
            var start = pattern.Length;
            var length = line.LastIndexOf(StringResources.GetString(27032), StringComparison.OrdinalIgnoreCase) - start;
            if (length <= 0)
                return;

            try
            {
                var name = line.Substring(start, length);
                GetLogger().Debug(StringResources.GetString(27052) + name + StringResources.GetString(27116));
                // The adapter is opened only to read its GUID and is then released.
                var adapter = new NetworkAdapter(name);
                adapterGuid = adapter.AdapterGuid();
                GetLogger().Debug(StringResources.GetString(27128) + name + StringResources.GetString(27162) + adapterGuid);
                adapter.Release();
            }
            catch (Exception ex)
            {
                // A failure while resolving the adapter stops the connection with Error.
                GetLogger().ErrorWithSentry(StringResources.GetString(27178), ex);
                Stop(DisconnectReason.Error);
            }
        }

        /// <summary>
        /// The reason is stored before CloseConnection so that AbortIfRequested checks on other
        /// threads see the stop and the Exited handler can report it.
        /// </summary>
        private void Stop(DisconnectReason reason, bool notify = false)
        {
            GetLogger().Debug(string.Format(StringResources.GetString(20432), reason));
            disconnectReason = reason;
            if (notify)
                OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnecting));
            CloseConnection();
        }

        /// <summary>
        /// Runs openvpn.exe with --version and returns the number parsed from its output; it needs
        /// openVPNPath set by BeginConnect. A launch exception, a non-zero exit code or a parse
        /// failure throws, the last one with the raw output in its message.
        /// </summary>
        private static int? Is64BitPackedIntegerSignExtended()
        {
            var processStartOutput = ProcessHelper.Start(openVPNPath, "--version", null);
            if (processStartOutput.Exception != null)
            {
                throw new Exception($"Failed to invoke openvpn.exe to ask if packed integers are 64-bit. {processStartOutput.Exception}");
            }

            if (processStartOutput.ExitCode != 0)
            {
                throw new Exception($"Failed to invoke openvpn.exe to ask if packed integers are 64-bit. Exit code: {processStartOutput.ExitCode}");
            }

            try
            {
                return ParseDriverVersion(processStartOutput.Output);
            }
            catch (Exception)
            {
                throw new Exception($"Failed to check if packed integers are 64-bit, got this: {processStartOutput.Output}");
            }
        }

        /// <summary>
        /// The argument is cast to string, split on spaces, and the first token starting with
        /// "download-buffers=" is converted after that prefix is removed, so "x download-buffers=3
        /// y" gives 3. No matching token gives null, and a non-numeric remainder makes
        /// Convert.ToInt32 throw.
        /// </summary>
        internal static int? ParseDriverVersion(object output)
        {
            var entry = ((string)output)
                    .Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(v => v.StartsWith("download-buffers="))
                ;
            if (entry != null)
                return Convert.ToInt32(entry.Replace("download-buffers=", null));
            return null;
        }
    }
}
