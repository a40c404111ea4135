/*
 * Runs an OpenVPN child process and turns its console output into connection state changes. A
 * static constructor builds the OpenVPN executable path and a shared management connection from
 * the assembly directory, the OS version and the OS bitness. Each output line has any leading
 * timestamp removed. The line is then matched against resource strings to report an authentication
 * failure, capture a substring, or start a delayed success update. ProcessSession holds per-run
 * options and cleans up when the process exits: it disposes the process, deletes the config file,
 * closes the management client and raises a Disconnected event with the recorded reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AKQxoeUHYeY3KLfJCQi;
using ComLib;
using DkyqXraF0dAKSyWHqN;
using Calmedor.Common;
using Monitoring;
using Pt1SjUEpgK5npIo25R;
using QHf6nUUJ6DORL9PBmKc;
using Resources;
using tunQYhUsmwOaaKvuuZX;
using zEF8FgmRwyKPm2jM4u;

namespace VpnClient
{
    internal partial class OpenVpnConnection : VpnClientBase, IDisposable
    {
        private static readonly Logger Log = new Logger("OpenProc", "Log");

        private static readonly Random RandomGenerator = new Random();

        private static readonly string OpenVpnPath;

        private static readonly ManagementConnection SharedManagement;

        /// <summary>
        /// Serializes DelayAndUpdateState runs, so overlapping delayed updates happen one after
        /// another.
        /// </summary>
        private readonly object _lckProcessMonitor = new object();

        private ManagementClient _management;
        private object _procOpenVpn;
        private object _procStunnel;
        private string _capturedText;
        /// <summary>
        /// Starts as ExitSuccess and is the reason OnProcessExited puts into the Disconnected
        /// event.
        /// </summary>
        private DisconnectReason _disconnectReason = DisconnectReason.ExitSuccess;
        private OpenVpnProtocol _openVpnProtocol;

        private bool _forceClose;

        public override VpnProtocol VpnProtocol { get { return VpnProtocol.OpenVPN; } } 

        public override event EventHandlerT<ConnectionStateChanged> StateChanged;

        /// <summary>
        /// Runs once per type. When the OS major version is 6 or higher, it picks a different OS
        /// folder, service file and service option. The platform folder follows the bitness of the
        /// OS, not of the process.
        /// </summary>
        static OpenVpnConnection()
        {
            var baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var isVistaOrGreater = Environment.OSVersion.Version.Major >= 6;

            var osFolder = isVistaOrGreater ? ResourceStore.GetString(8350) : ResourceStore.GetString(8364);
            var platformFolder = Environment.Is64BitOperatingSystem ? ResourceStore.GetString(8382) : ResourceStore.GetString(8372);
            var serviceFile = isVistaOrGreater ? ResourceStore.GetString(8392) : ResourceStore.GetString(8424);

            var servicePath = Path.Combine(new[] { baseDirectory, ResourceStore.GetString(8448), osFolder, platformFolder, ResourceStore.GetString(8466), serviceFile });
            var serviceOption = isVistaOrGreater ? ResourceStore.GetString(8482) : ResourceStore.GetString(8510);

            // Shares the base, resource-folder, OS and platform segments with the service path and
            // differs only in its last two segments.
            OpenVpnPath = Path.Combine(new[] { baseDirectory, ResourceStore.GetString(8448), osFolder, platformFolder, ResourceStore.GetString(8538), ResourceStore.GetString(8548) });
            SharedManagement = new ManagementConnection(OpenVpnPath, servicePath, serviceOption);
        }

        private static bool IsPortInUse(int port)
        {
            // Checks only active TCP listeners, so a port used only by UDP or by non-listening TCP
            // sockets counts as free.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == port);
        }

        private void SendManagementSignal()
        {
            Log.Debug(ResourceStore.GetString(9062));
            // Any exception is swallowed, including one from a null _management, so a closed or
            // missing management channel never reaches the caller.
            try
            {
                _management.SendCommand(ResourceStore.GetString(9114));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns a launch exception, a nonzero exit code or a parse failure into a plain Exception
        /// with the detail in its message. A successful run with no matching token returns null.
        /// </summary>
        private static int? GetOpenVpnVersion()
        {
            ProcessRunOutput output = ProcessUtils.Run(OpenVpnPath, ResourceStore.GetString(9500));
            if (output.Exception != null)
                throw new Exception(string.Format(ResourceStore.GetString(9532), output.Exception));

            if (output.ExitCode != 0)
                throw new Exception(string.Format(ResourceStore.GetString(9642), output.ExitCode));

            try
            {
                return ParseVersionNumber(output.Output);
            }
            catch (Exception)
            {
                throw new Exception(string.Format(ResourceStore.GetString(9772), output.Output));
            }
        }

        internal static int? ParseVersionNumber(string output)
        {
            // Takes the first space-separated token that starts with the prefix string and removes
            // the prefix. The rest must be a whole integer: a remainder such as "2.4" makes
            // Convert.ToInt32 throw, and GetOpenVpnVersion rewraps that exception.
            var version = output.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                .FirstOrDefault(part => part.StartsWith(ResourceStore.GetString(9884)));

            if (version != null)
                return Convert.ToInt32(version.Replace(ResourceStore.GetString(9884), null));

            return null;
        }

        private static void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
                Log.Error(ResourceStore.GetString(9146) + TrimDate(e.Data));
        }

        private void OnDataReceived(object sender, DataReceivedEventArgs e)
        {
            var data = e.Data;

            if (string.IsNullOrWhiteSpace(data))
                return;

            // The authentication check below tests the untrimmed line, while every other check
            // uses the trimmed one.
            var trimmedData = TrimDate(data);

            // Lines with this prefix are dropped without being logged.
            if (trimmedData.StartsWith(ResourceStore.GetString(9170)))
                return;

            if (data.Contains(ResourceStore.GetString(9196)))
            {
                UpdateState(DisconnectReason.AuthenticationFailed);
            }
            else if (trimmedData.Contains(ResourceStore.GetString(9286))
                     && trimmedData.Contains(ResourceStore.GetString(9322))
                     && trimmedData.Contains(ResourceStore.GetString(9340)))
            {
                var start = trimmedData.IndexOf(ResourceStore.GetString(9354), StringComparison.Ordinal);
                var end = trimmedData.IndexOf(ResourceStore.GetString(9340), StringComparison.Ordinal);
                if (end > start)
                {
                    // The length end - start + 1 keeps the character at index end. For example,
                    // start 3 and end 10 give 8 characters, indices 3 through 10.
                    _capturedText = trimmedData.Substring(start, end - start + 1);
                    Log.Debug(ResourceStore.GetString(9360), _capturedText);
                }
            }
            else if (trimmedData.Contains(ResourceStore.GetString(9414)))
            {
                // Runs on a task so that the sleep in DelayAndUpdateState does not block the
                // thread delivering process output.
                Task.Factory.StartNew(DelayAndUpdateState);
            }

            // Every line that passes the filters is logged, whichever branch matched.
            Log.Debug(ResourceStore.GetString(9146) + trimmedData);
        }

        private void DelayAndUpdateState()
        {
            lock (_lckProcessMonitor)
            {
                // The delay is 4000 ms for UDP, 7000 ms for TCP and 0 for any other protocol. The
                // sleep happens while the lock is held, so repeated triggers queue up and each
                // waits out its full delay.
                int delay = 0;
                var protocol = _openVpnProtocol;

                if (protocol == OpenVpnProtocol.OpenVpnUdp)
                    delay = 4000;
                else if (protocol == OpenVpnProtocol.OpenVpnTcp)
                    delay = 7000;

                Log.Debug(ResourceStore.GetString(9892), delay);
                Thread.Sleep(delay);

                UpdateState(DisconnectReason.ExitSuccess);
            }
        }

        private static string TrimDate(string data)
        {
            // Splits on single spaces without dropping empty parts. The first five parts must
            // parse as day name, month name, two-digit day, time and four-digit year in the
            // invariant culture. Otherwise the line is returned unchanged.
            string[] parts = data.Split(' ');
            if (parts.Length >= 5)
            {
                if (DateTime.TryParseExact(string.Join(" ", parts.Take(5)), "ddd MMM dd HH:mm:ss yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return string.Join(" ", parts.Skip(5));
                }
            }

            return data;
        }

        public void Dispose()
        {
            Try.Catch(delegate
                          {
                              Disconnect(false);
                          });
        }

        /// <summary>
        /// Per-launch state that the process event handlers use. Owner links back to the connection
        /// whose handlers and management client it releases.
        /// </summary>
        private sealed class ProcessSession
        {
            public List<string> odic;
            public Process proc;
            public string configFile;
            public int managmentPort;
            public NetworkCredential credential;
            public IPAddress[] dnsAddresses;
            public OpenVpnConnection Owner;

            internal void SetOption(string key, string value)
            {
                // Every entry that starts with key is removed first, ignoring case, so setting a
                // key replaces its earlier values. This also removes entries for any longer key
                // that begins with this one. With an empty value, Trim leaves just the key.
                odic.RemoveAll(delegate(string b) { return b.StartsWith(key, StringComparison.OrdinalIgnoreCase); });
                odic.Add(String.Format("{0} {1}", key, value).Trim());
            }

            internal void OnProcessExited(object sender, EventArgs e)
            {
                // Detached before Dispose so that no further output reaches the owner's handlers.
                proc.OutputDataReceived -= Owner.OnDataReceived;
                proc.ErrorDataReceived -= OnErrorDataReceived;

                proc.Dispose();

                IOTools.SafeDelete(configFile);

                var management = Owner._management;
                if (management != null)
                    management.Close();

                // Raised only after the process, config file and management client have been
                // released.
                Owner.RaiseStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) {DisconnectReason = Owner._disconnectReason});
            }
        }

        private sealed class AdapterContext
        {
            public NetworkAdapter adapter;

            internal void ConfigureAdapter()
            {
                // Uses the same resource string that supplies the folder segment in the static
                // constructor.
                new NetshCommand(ResourceStore.GetString(8448)).Configure(adapter.GetName(), AdapterMode.Default, AdapterFlags.All);
            }
        }
    }

}
