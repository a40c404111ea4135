/*
 * Runs an OpenVPN process for one server profile and follows it until it connects, reconnects or
 * ends. Connect resolves the executable paths, installs the network driver, prepares the firewall,
 * writes temporary credential, session and configuration files, then starts the process and a
 * background task that polls it over a loopback connection on a free local port. Stdout parsing
 * and the polling task share state through fields: the adapter name found in the output, the
 * recorded disconnect reason and the reconnect flag. The process's Exited handler deletes the
 * temporary files, then either calls Connect again or reports Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Helpers;
using Calmedor.VpnLib.Settings;
using Calmedor.VpnLib.Vpn;
using Connections2;
using DriverInstall;
using NetworkAdapters;
using Protocols;
using RelayClient;
using Tunneling;
using VpnClient2;
using VpnContext;
using VpnSettings;

namespace OpenVpnClient
{
    /// <summary>
    /// One instance drives one OpenVPN process at a time; a disconnect recorded in
    /// _disconnectReason is acted on at the checkpoints in Connect and in the polling task.
    /// </summary>
    internal class OpenVpnConnection : VpnConnectionBase
    {
        /// <summary>
        /// Set only when the firewall was enabled during Connect; the stdout handler then also sets
        /// a port filter on the opened adapter.
        /// </summary>
        private bool _firewallPrepared;
        /// <summary>
        /// Static, so every instance shares it; used only to pick a port inside the configured
        /// range.
        /// </summary>
        private static readonly Random _random = new Random();
        /// <summary>
        /// Loopback connection to the running process; StopOpenVpn uses it to request a stop before
        /// falling back to Kill.
        /// </summary>
        private RelayConnection _managementClient;
        /// <summary>
        /// Adapter GUID read from the process output; the polling task uses it when no version
        /// number is available.
        /// </summary>
        private string _adapterName;
        /// <summary>
        /// Null means no disconnect has been requested; any value makes HandlePendingDisconnect
        /// stop the process.
        /// </summary>
        private DisconnectReason? _disconnectReason;
        /// <summary>
        /// Once true, the Exited handler reports the disconnect, so Disconnect no longer reports it
        /// directly.
        /// </summary>
        private bool _processStarted;
        private Process _openVpnProcess;
        /// <summary>
        /// Set by the polling task's timeout so the Exited handler calls Connect again instead of
        /// reporting Disconnected.
        /// </summary>
        private bool _reconnect;
        private readonly OpenVpnLauncher _bindingTool;
        /// <summary>
        /// These paths are static, so each call to ResolveOpenVpnPaths overwrites them for every
        /// instance; GetVersionNumber reads _openVpnPath.
        /// </summary>
        private static string _openVpnDirectory;
        private static string _openVpnPath;
        private static string _helperFilePath;
        /// <summary>
        /// Stdout prefixes that announce an opened device; the text after the prefix names the
        /// device.
        /// </summary>
        private static readonly string[] DeviceOpenedPatterns =
        {
            StringResolver.Resolve(20870),
            StringResolver.Resolve(20910),
            StringResolver.Resolve(20944)
        };

        /// <summary>
        /// Only creates the launcher that the polling task later starts with the adapter GUID.
        /// </summary>
        internal OpenVpnConnection(ILogger logger, IVpnEnvironment connection)
            : base(logger, connection)
        {
            _bindingTool = new OpenVpnLauncher();
        }

        /// <summary>
        /// The directory sits next to the executing assembly. The executable lives in a subfolder
        /// chosen by OS bitness, and its file name is the alternate variant only when the adapter
        /// isn't Wintun and use24WithTap is set.
        /// </summary>
        private void ResolveOpenVpnPaths(OpenVpnAdapter adapter, bool use24WithTap)
        {
            _openVpnDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), StringResolver.Resolve(7630));
            _openVpnPath = Path.Combine(
                _openVpnDirectory,
                Environment.Is64BitOperatingSystem ? StringResolver.Resolve(9854) : StringResolver.Resolve(9844),
                adapter != OpenVpnAdapter.Wintun && use24WithTap ? StringResolver.Resolve(20990) : StringResolver.Resolve(21024));
            _helperFilePath = Path.Combine(_openVpnDirectory, StringResolver.Resolve(5988));
        }

        /// <summary>
        /// Throws ArgumentNullException for a null profile. The state and flags are reset before
        /// anything else, so a call made from the Exited handler starts from a clean slate.
        /// </summary>
        internal void Connect(VpnConnectionSettings serverProfile)
        {
            if (serverProfile == null)
            {
                throw new ArgumentNullException(StringResolver.Resolve(13944));
            }
            _disconnectReason = null;
            SetState(ConnectionState.Connecting);
            _processStarted = false;
            _reconnect = false;
            ResolveOpenVpnPaths(serverProfile.Configuration.Adapter, serverProfile.Configuration.Use24WithTap);
            // For TapWindows6 the installer always gets the alternate executable variant, because
            // the default file name is swapped out whatever use24WithTap says; other adapters get
            // the bitness folder.
            if (serverProfile.Configuration.Adapter == OpenVpnAdapter.TapWindows6)
            {
                new NetworkDriverInstaller(_openVpnPath.Replace(StringResolver.Resolve(21024), StringResolver.Resolve(20990)), _helperFilePath).Execute();
            }
            else
            {
                new NetworkDriverInstaller(Path.Combine(_openVpnDirectory, Environment.Is64BitOperatingSystem ? StringResolver.Resolve(9854) : StringResolver.Resolve(9844)), _helperFilePath).Execute();
            }
            _adapterName = null;
            _firewallPrepared = false;
            // With the firewall enabled, the rules go in before the process starts, and the
            // external adapter is looked up for the remote address.
            var firewall = Connection.HideFirewall;
            if (firewall.State == FirewallState.Enabled)
            {
                var remote = Connection.RemoteAddress;
                firewall.PrepareSafeConnect(() => firewall.GetExternAdapter(remote), null, false);
                firewall.ApplyFirewallRules();
                _firewallPrepared = true;
            }
            // First checkpoint: a disconnect requested during driver or firewall setup ends
            // Connect before any temporary file is written.
            if (HandlePendingDisconnect())
            {
                return;
            }

            var localPort = Calmedor.VpnLib.Helpers.NetworkHelper.GetFreePort();
            // The auth file holds the user name on one line and the password on the next; the
            // output file holds a fresh session id that the polling task sends as its first
            // request.
            var tempAuthPath = Path.GetTempFileName();
            File.WriteAllLines(tempAuthPath, new[] { serverProfile.Credential.UserName, serverProfile.Credential.Password });
            var tempConfigPath = Path.GetTempFileName();
            var tempOutputPath = Path.GetTempFileName();
            var sessionId = Guid.NewGuid().ToString();
            File.WriteAllText(tempOutputPath, sessionId);

            var openVpn = serverProfile.Configuration;
            // The stored configuration is split into lines, trimmed, and blank lines are dropped.
            var filteredConfigLines = openVpn.Configuration
                .Split(new[] { StringResolver.Resolve(21088) }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim())
                .Where(entry => !string.IsNullOrWhiteSpace(entry))
                .ToList();
            // Random.Next excludes the upper bound, so a range of (1194, 1200) yields 1194 to
            // 1199; with equal bounds it returns the lower one.
            int port = openVpn.ChooseRandomPort ? _random.Next(openVpn.PortRange.Item1, openVpn.PortRange.Item2) : openVpn.PortRange.Item1;

            // Drops every existing line that starts with the key, ignoring case, then appends the
            // key, a separator and the value, trimmed. A null value leaves just the key. The
            // prefix match also removes lines whose keys merely start with the same text.
            void CollectConfigLine(string key, string value)
            {
                filteredConfigLines.RemoveAll(configLine => configLine.StartsWith(key, StringComparison.OrdinalIgnoreCase));
                filteredConfigLines.Add((key + StringResolver.Resolve(9892) + value).Trim());
            }

            // The value carries the loopback address, the free local port and the output file path
            // with one character replaced, so it matches what RunConnectionTask connects to.
            CollectConfigLine(StringResolver.Resolve(21094), string.Format(StringResolver.Resolve(21118), IPAddress.Loopback, localPort, tempOutputPath.Replace(StringResolver.Resolve(4534), StringResolver.Resolve(21148))));
            CollectConfigLine(StringResolver.Resolve(21156), tempAuthPath.Replace(StringResolver.Resolve(4534), StringResolver.Resolve(21148)));
            CollectConfigLine(StringResolver.Resolve(21188), null);
            CollectConfigLine(StringResolver.Resolve(21216), openVpn.Protocol == OpenVpnProtocol.Udp ? StringResolver.Resolve(21240) : StringResolver.Resolve(21230));
            // The server name and the chosen port replace any server line in the stored
            // configuration.
            CollectConfigLine(StringResolver.Resolve(3632), string.Format(StringResolver.Resolve(21250), serverProfile.ServerName, port));
            CollectConfigLine(StringResolver.Resolve(21268), StringResolver.Resolve(21294));
            CollectConfigLine(StringResolver.Resolve(21340), StringResolver.Resolve(21362));
            if (openVpn.Adapter == OpenVpnAdapter.Wintun)
            {
                CollectConfigLine(StringResolver.Resolve(21370), StringResolver.Resolve(21402));
            }
            // Set when split tunneling is on; the polling task then skips the version query and
            // identifies the adapter by _adapterName alone.
            var isFirewallReady = false;
            if (serverProfile.SplitTunnelMode != SplitTunnelMode.Disabled)
            {
                CollectConfigLine(StringResolver.Resolve(21418), StringResolver.Resolve(21454));
                isFirewallReady = true;
            }
            // Lines with this prefix are removed and nothing is added in their place.
            filteredConfigLines.RemoveAll(configLine => configLine.StartsWith(StringResolver.Resolve(32656), StringComparison.OrdinalIgnoreCase));
            var remoteAddresses = serverProfile.DnsServers;
            var allowedAddresses = serverProfile.IncludedRoutes;
            // Uses the same key as the line added earlier, so when DNS servers or included routes
            // are present, this call replaces that line instead of adding a second one.
            if (!remoteAddresses.IsEmptyOrWithNulls() || !allowedAddresses.IsEmptyOrWithNulls())
            {
                CollectConfigLine(StringResolver.Resolve(21268), StringResolver.Resolve(21466));
            }
            File.WriteAllLines(tempConfigPath, filteredConfigLines);

            var vpnProcess = new Process();
            // The full config path is quoted so the argument survives spaces. Output is redirected
            // so the line handlers can parse it.
            var startInfo = new ProcessStartInfo(_openVpnPath, "\"" + Path.GetFullPath(tempConfigPath) + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            vpnProcess.StartInfo = startInfo;

            // Runs once the process ends. It unhooks the handlers, deletes all three temporary
            // files and disposes the loopback client. It then either reconnects or reports the
            // recorded reason, defaulting to Unknown.
            void OnProcessExited(object sender, EventArgs args)
            {
                vpnProcess.OutputDataReceived -= Process_OutputDataReceived;
                vpnProcess.ErrorDataReceived -= Process_ErrorDataReceived;
                vpnProcess.Dispose();
                IOHelper.SafeDelete(tempConfigPath);
                IOHelper.SafeDelete(tempAuthPath);
                IOHelper.SafeDelete(tempOutputPath);
                var managementClient = _managementClient;
                if (managementClient != null)
                {
                    managementClient.Dispose();
                }
                if (_reconnect)
                {
                    try
                    {
                        // A failed reconnect is mapped to a reason: ProtocolException gives
                        // ServerError with serialized details, VpnConnectException gives Unknown,
                        // and anything else gives Error.
                        Connect(serverProfile);
                    }
                    catch (Exception error)
                    {
                        var disconnectReason = DisconnectReason.Error;
                        string extra = null;
                        var errorInfo = error as ProtocolException;
                        if (errorInfo != null)
                        {
                            disconnectReason = DisconnectReason.ServerError;
                            extra = JsonHelper.SerializeToString(errorInfo.GetErrorDetails());
                        }
                        else if (error is VpnConnectException)
                        {
                            disconnectReason = DisconnectReason.Unknown;
                        }
                        OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { DisconnectReason = disconnectReason, Message = error.Message, Extra = extra });
                    }
                    return;
                }
                OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { DisconnectReason = _disconnectReason.GetValueOrDefault(DisconnectReason.Unknown) });
            }

            // Polls the process over the loopback port every 200 ms while the connection stays
            // open. It checks for a pending disconnect before and after each read.
            void RunConnectionTask()
            {
                try
                {
                    RelayConnection connection;
                    _managementClient = connection = new RelayConnection(IPAddress.Loopback, localPort);
                    GetLogger().Debug(string.Format(StringResolver.Resolve(31922), localPort));
                    var states = new Dictionary<string, string>();
                    var stopwatch = new Stopwatch();
                    if (connection.IsConnected)
                    {
                        // The session id is sent first, and the output file is deleted once the
                        // connection is open.
                        connection.SendRequest(sessionId);
                        IOHelper.SafeDelete(tempOutputPath);
                    }
                    while (connection.IsConnected)
                    {
                        if (HandlePendingDisconnect())
                        {
                            return;
                        }
                        if (!connection.SendRequest(StringResolver.Resolve(31980)))
                        {
                            GetLogger().Warn(StringResolver.Resolve(31994));
                        }
                        var response = connection.ReadResponse();
                        if (HandlePendingDisconnect())
                        {
                            return;
                        }
                        if (string.IsNullOrEmpty(response))
                        {
                            Thread.Sleep(200);
                            continue;
                        }
                        var lines = response.Split(new[] { StringResolver.Resolve(32058) }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            var line = lines[i];
                            // On this line the task reads one more response, sends the user name
                            // and the password with their prefixes, and starts the stopwatch that
                            // the timeout branch measures.
                            if (line == StringResolver.Resolve(32066))
                            {
                                connection.ReadResponse();
                                if (!connection.SendRequest(StringResolver.Resolve(32148) + serverProfile.Credential.UserName))
                                {
                                    GetLogger().Warn(StringResolver.Resolve(32184));
                                }
                                if (!connection.SendRequest(StringResolver.Resolve(32254) + serverProfile.Credential.Password))
                                {
                                    GetLogger().Warn(StringResolver.Resolve(32290));
                                }
                                GetLogger().Debug(StringResolver.Resolve(32360));
                                stopwatch = Stopwatch.StartNew();
                                continue;
                            }
                            // Lines with fewer than two comma-separated fields are ignored; the
                            // second field is the state key.
                            var parts = line.Split(',');
                            if (parts.Length <= 1)
                            {
                                continue;
                            }
                            bool changed = false;
                            // A line is logged when its key is first seen or when it differs from
                            // the first line stored for that key, since the dictionary is never
                            // updated afterwards.
                            if (!states.TryGetValue(parts[1], out var previousLine))
                            {
                                states[parts[1]] = line;
                                changed = true;
                            }
                            else if (previousLine != line)
                            {
                                changed = true;
                            }
                            if (changed)
                            {
                                GetLogger().Debug(StringResolver.Resolve(32398) + line);
                            }
                            var state = parts[1];
                            // After this state the connection is reported Connected, but only
                            // once, because the branch is skipped when the state is already
                            // Connected.
                            if (state == StringResolver.Resolve(32432))
                            {
                                stopwatch.Stop();
                                if (GetState() != ConnectionState.Connected)
                                {
                                    try
                                    {
                                        NetworkAdapter session = null;
                                        int? versionNumber = null;
                                        // The adapter comes from the version number when split
                                        // tunneling is off and the query returns one; otherwise it
                                        // comes from the GUID found in the output. If neither
                                        // exists, the throw below leads to a disconnect with
                                        // Error.
                                        if (!isFirewallReady)
                                        {
                                            versionNumber = GetVersionNumber();
                                        }
                                        if (versionNumber.HasValue)
                                        {
                                            session = new NetworkAdapter(versionNumber.Value);
                                        }
                                        else if (_adapterName != null)
                                        {
                                            session = new NetworkAdapter(_adapterName);
                                        }
                                        if (HandlePendingDisconnect())
                                        {
                                            return;
                                        }
                                        Connection.NetworkAdapters.Add(session ?? throw new Exception(StringResolver.Resolve(32512)));
                                        // The profile's DNS servers go to IPv4 and its included
                                        // routes to IPv6.
                                        session.ApplyDnsServers(remoteAddresses, IpVersion.IPv4);
                                        session.ApplyDnsServers(allowedAddresses, IpVersion.IPv6);
                                        if (HandlePendingDisconnect())
                                        {
                                            return;
                                        }
                                        // The launcher starts in the background with the adapter
                                        // GUID, so Connected is reported without waiting for it.
                                        Task.Run(() => _bindingTool.StartProcessWithRetry(session.AdapterGuid(), LogSeverity.Info, LogCategory.OpenVpn));
                                    }
                                    catch (Exception error)
                                    {
                                        GetLogger().ErrorWithSentry(StringResolver.Resolve(31720), error);
                                        RequestDisconnect(DisconnectReason.Error);
                                        return;
                                    }
                                    OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
                                }
                            }
                            else if (state == StringResolver.Resolve(32454))
                            {
                                // The timeout only counts while the stopwatch runs, which is from
                                // the moment the credentials are sent. At 11 s this stops the
                                // process with _reconnect set, and the Exited handler calls
                                // Connect again; at 9 s nothing happens.
                                if (stopwatch.IsRunning)
                                {
                                    var elapsed = stopwatch.Elapsed;
                                    if (elapsed.TotalSeconds > 10)
                                    {
                                        stopwatch.Stop();
                                        GetLogger().Warn(StringResolver.Resolve(32570));
                                        _reconnect = true;
                                        StopOpenVpn();
                                    }
                                }
                            }
                            else if (state == StringResolver.Resolve(32478) || state == StringResolver.Resolve(32490))
                            {
                                // These states stop the stopwatch, so the reconnect timeout no
                                // longer applies.
                                stopwatch.Stop();
                            }
                        }
                        Thread.Sleep(200);
                    }
                }
                catch (Exception error)
                {
                    // Errors are logged only when no disconnect was requested, so a failure caused
                    // by stopping the process isn't reported as an error.
                    if (!_disconnectReason.HasValue)
                    {
                        GetLogger().Error(StringResolver.Resolve(32624), error);
                    }
                }
            }

            // EnableRaisingEvents must be true for Exited to fire. The handlers are attached
            // before Start so no early output line is missed.
            vpnProcess.Exited += OnProcessExited;
            vpnProcess.EnableRaisingEvents = true;
            vpnProcess.OutputDataReceived += Process_OutputDataReceived;
            vpnProcess.ErrorDataReceived += Process_ErrorDataReceived;
            // Last checkpoint before launch; the process hasn't started, so the temporary files
            // are deleted here.
            if (HandlePendingDisconnect())
            {
                IOHelper.SafeDelete(tempConfigPath);
                IOHelper.SafeDelete(tempAuthPath);
                IOHelper.SafeDelete(tempOutputPath);
                return;
            }
            GetLogger().Debug(StringResolver.Resolve(21510) + vpnProcess.StartInfo.FileName);
            try
            {
                vpnProcess.Start();
            }
            catch
            {
                vpnProcess.Dispose();
                IOHelper.SafeDelete(tempConfigPath);
                IOHelper.SafeDelete(tempAuthPath);
                IOHelper.SafeDelete(tempOutputPath);
                throw;
            }
            _openVpnProcess = vpnProcess;
            // From here on the Exited handler is responsible for cleanup. The asynchronous reads
            // must begin for the data events to fire.
            _processStarted = true;
            vpnProcess.BeginOutputReadLine();
            vpnProcess.BeginErrorReadLine();
            Task.Run(() => RunConnectionTask());
        }

        /// <summary>
        /// Does nothing when already Disconnected. Unless silent, it first reports Disconnecting.
        /// Before the process starts no Exited event will come, so Disconnected is reported here
        /// directly.
        /// </summary>
        public override void Disconnect(bool silent)
        {
            if (GetState() == ConnectionState.Disconnected)
            {
                return;
            }
            RequestDisconnect(DisconnectReason.UserRequested, !silent);
            if (!_processStarted)
            {
                OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { DisconnectReason = DisconnectReason.UserRequested });
            }
        }

        /// <summary>
        /// Returns true and stops the process once any disconnect reason is recorded. Callers
        /// return at once on true.
        /// </summary>
        private bool HandlePendingDisconnect()
        {
            if (!_disconnectReason.HasValue)
            {
                return false;
            }
            StopOpenVpn();
            return true;
        }

        /// <summary>
        /// Tries a graceful stop over the loopback connection first. If the client is missing, not
        /// connected, or the send fails, it kills the process; a failed kill is only logged.
        /// </summary>
        private void StopOpenVpn()
        {
            GetLogger().Debug(StringResolver.Resolve(21562));
            try
            {
                if (_managementClient == null || !_managementClient.IsConnected)
                {
                    throw new Exception(StringResolver.Resolve(21660));
                }
                if (!_managementClient.SendRequest(StringResolver.Resolve(21628)))
                {
                    throw new Exception(StringResolver.Resolve(21660));
                }
                GetLogger().Debug(StringResolver.Resolve(21728));
            }
            catch (Exception error)
            {
                GetLogger().Error(StringResolver.Resolve(21810), error);
                try
                {
                    GetLogger().Debug(StringResolver.Resolve(21854));
                    var process = _openVpnProcess;
                    if (process != null)
                    {
                        process.Kill();
                    }
                    GetLogger().Debug(StringResolver.Resolve(21920));
                }
                catch (Exception killError)
                {
                    GetLogger().Error(StringResolver.Resolve(22002), killError);
                }
            }
        }

        public override VpnProtocol Protocol
        {
            get { return VpnProtocol.OpenVpn; }
        }

        /// <summary>
        /// After the base dispose, a managed dispose also disconnects non-silently through
        /// DisconnectOnDispose, run inside Try.Catch.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                Try.Catch(DisconnectOnDispose);
            }
        }

        /// <summary>
        /// Each non-blank stderr line is logged as an error with its timestamp removed.
        /// </summary>
        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            GetLogger().ErrorWithSentry(StringResolver.Resolve(22038) + StripTimestamp(e.Data));
        }

        /// <summary>
        /// Lines with the skipped prefix aren't logged. An authentication failure marker, checked
        /// on the raw line, requests an AuthFailed disconnect. Otherwise the device name is taken
        /// from lines that start with a device pattern.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            var outputLine = StripTimestamp(e.Data);
            if (outputLine.StartsWith(StringResolver.Resolve(22062)))
            {
                return;
            }
            GetLogger().Debug(StringResolver.Resolve(22038) + outputLine);
            if (e.Data.Contains(StringResolver.Resolve(22088)))
            {
                RequestDisconnect(DisconnectReason.AuthFailed);
                return;
            }
            var pattern = DeviceOpenedPatterns.FirstOrDefault(deviceOpenedPattern => outputLine.StartsWith(deviceOpenedPattern, StringComparison.OrdinalIgnoreCase));
            if (pattern == null)
            {
                return;
            }
            var start = pattern.Length;
            // The name runs from the end of the pattern to the last end marker. With a pattern 10
            // long and the marker at index 25, the name is the 15 characters at index 10. A
            // missing marker gives a negative length, and the line is skipped.
            var length = outputLine.LastIndexOf(StringResolver.Resolve(22178), StringComparison.OrdinalIgnoreCase) - start;
            if (length <= 0)
            {
                return;
            }
            try
            {
                var deviceName = outputLine.Substring(start, length);
                GetLogger().Debug(StringResolver.Resolve(22198) + deviceName + StringResolver.Resolve(22262));
                var reader = new NetworkAdapter(deviceName);
                // The GUID stored here is what the polling task uses when no version number is
                // available.
                _adapterName = reader.AdapterGuid();
                GetLogger().Debug(StringResolver.Resolve(22274) + deviceName + StringResolver.Resolve(22308) + _adapterName);
                reader.Refresh();
                // DNS is cleared for both IP versions on the new adapter. The per-profile servers
                // are applied only after the connected state arrives.
                reader.SetDnsServers(null, IpVersion.IPv4);
                reader.SetDnsServers(null, IpVersion.IPv6);
                if (_firewallPrepared)
                {
                    GetLogger().Debug(StringResolver.Resolve(22324));
                    // The adapter is refreshed again before its interface index and IPv6 presence
                    // are read for the port filter.
                    reader.Refresh();
                    Connection.HideFirewall.SetPortFilter((int)reader.GetInterfaceIndex(), reader.HasIPv6());
                }
            }
            catch (Exception error)
            {
                GetLogger().ErrorWithSentry(StringResolver.Resolve(22394), error);
                RequestDisconnect(DisconnectReason.Error);
            }
        }

        /// <summary>
        /// The reason is recorded before the stop, so the checkpoints and the polling task's error
        /// handling see it while the process ends.
        /// </summary>
        private void RequestDisconnect(DisconnectReason reason, bool notifyDisconnecting = false)
        {
            GetLogger().Debug(string.Format(StringResolver.Resolve(15260), reason));
            _disconnectReason = reason;
            if (notifyDisconnecting)
            {
                OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnecting));
            }
            StopOpenVpn();
        }

        /// <summary>
        /// When the first five space-separated tokens parse with the timestamp format, the rest is
        /// returned, joined with the same separator CollectConfigLine uses; otherwise the line
        /// comes back unchanged.
        /// </summary>
        private static string StripTimestamp(string line)
        {
            var parts = line.Split(' ');
            if (parts.Length >= 5 &&
                DateTime.TryParseExact(string.Join(StringResolver.Resolve(9892), parts.Take(5)), StringResolver.Resolve(22450), CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return string.Join(StringResolver.Resolve(9892), parts.Skip(5));
            }
            return line;
        }

        /// <summary>
        /// Runs the executable with a query argument. A launch exception or a nonzero exit code
        /// throws. A parse failure throws with the raw output attached, and missing version text
        /// gives null.
        /// </summary>
        private static int? GetVersionNumber()
        {
            var output = ProcessHelper.Start(_openVpnPath, StringResolver.Resolve(22502), null);
            if (output.Exception != null)
            {
                throw new Exception(string.Format(StringResolver.Resolve(22534), output.Exception));
            }
            if (output.ExitCode != 0)
            {
                throw new Exception(string.Format(StringResolver.Resolve(22644), output.ExitCode));
            }
            try
            {
                return ParseVersionNumber(output.Output);
            }
            catch (Exception)
            {
                throw new Exception(StringResolver.Resolve(22774) + output.Output);
            }
        }

        /// <summary>
        /// Takes the first space-separated token that starts with the prefix and removes every
        /// occurrence of the prefix, so a token made of the prefix followed by 42 gives 42. Returns
        /// null when no token matches, and non-numeric text throws from Convert.ToInt32.
        /// </summary>
        internal static int? ParseVersionNumber(string output)
        {
            var value = output.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(part => part.StartsWith(StringResolver.Resolve(22880)));
            if (value != null)
            {
                return Convert.ToInt32(value.Replace(StringResolver.Resolve(22880), null));
            }
            return null;
        }

        private void DisconnectOnDispose()
        {
            Disconnect(false);
        }
    }
}
