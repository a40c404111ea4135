/*
 * Runs an external command-line program as a child process and drives it through standard input
 * and output, one command at a time. Connect starts the process and blocks until a startup line
 * appears on stdout. Each public command then goes through WriteLine, which writes one input line
 * and blocks until ProcessOutput sees a "done." or "error" line. The wait state is shared by both
 * paths: the ManualResetEventSlim, the CancellationTokenSource, the connection state and the
 * per-command buffer. A failure line, the process exiting, or Disconnect cancels the token, which
 * releases any blocked caller.
 */
using Calmedor.Common;
using Calmedor.Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace VpnClient
{
    internal class CommandLineClient : IDisposable
    {
        private static readonly Logger log = new Logger(nameof(CommandLineClient));

        /// <summary>
        /// Serializes WriteLine so that currentCommand, enabled, result and buffer describe only
        /// one in-flight command.
        /// </summary>
        readonly object syncCommand = new object();
        /// <summary>
        /// Signalled by ProcessOutput when startup succeeds or a command finishes; WriteLine resets
        /// it before each command.
        /// </summary>
        readonly ManualResetEventSlim done = new ManualResetEventSlim();
        /// <summary>
        /// Cancelled on process exit, on a failure line and by Disconnect; once cancelled, every
        /// later wait on its token ends at once.
        /// </summary>
        readonly CancellationTokenSource cts = new CancellationTokenSource();

        private readonly string exeName;

        private readonly string workingDirectory;

        private Process ps;

        private ConnectionState state;

        private string currentCommand;

        /// <summary>
        /// Stays null until the first command echo, so stdout lines before any command are not
        /// collected.
        /// </summary>
        private StringBuilder buffer;

        private CommandResult result;

        /// <summary>
        /// Set per command from WriteLine; when false, ProcessOutput does not log the stdout lines.
        /// </summary>
        private bool enabled;

        private EventHandler exited;

        /// <summary>
        /// Explicit accessors update the delegate with a compare-exchange loop, retrying if another
        /// thread changed it in between, so concurrent subscribe and unsubscribe calls are not
        /// lost.
        /// </summary>
        public event EventHandler Exited
        {
            add
            {
                EventHandler original;
                EventHandler value2;
                do
                {
                    original = exited;
                    value2 = (EventHandler)Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(ref exited, value2, original) != original);
            }

            remove
            {
                EventHandler value2;
                EventHandler original;
                do
                {
                    original = exited;
                    value2 = (EventHandler)Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(ref exited, value2, original) != original);
            }
        }

        public CommandLineClient(string exeName, string workingDirectory)
        {
            this.exeName = exeName ?? throw new ArgumentNullException(nameof(exeName));
            this.workingDirectory = workingDirectory ?? throw new ArgumentNullException(nameof(workingDirectory));
        }

        public bool IsConnected
        {
            get
            {
                return state == ConnectionState.Started;
            }
        }

        public bool IsFailed
        {
            get
            {
                return state == ConnectionState.Failed;
            }
        }

        public void Connect(string password)
        {
            // Connect is allowed only from NotStarted, and only the process Exited handler puts
            // the state back there.
            if (state != ConnectionState.NotStarted)
            {
                throw new InvalidOperationException($"Invalid serial {nameof(ps)}.");
            }

            log.Debug("銉椼儹銈愌飹璧峰嫊");

            state = ConnectionState.Starting;

            // An empty password starts the program with the working directory path plus
            // "\TraceUtil.dat -open"; otherwise the argument is the working directory joined with
            // the password. All three streams are redirected so commands can be written and
            // replies read.
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo(exeName, string.IsNullOrEmpty(password) ? (workingDirectory + @"\TraceUtil.dat -open") : (workingDirectory + @"\" + password))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true
                },
                EnableRaisingEvents = true
            };
            // Ignored if the state is already NotStarted. Otherwise it detaches the output
            // handlers, disposes the process and cancels the token so a blocked Connect or
            // WriteLine returns. It then resets the state and raises Exited.
            process.Exited += (sender, e) =>
            {
                if (state == ConnectionState.NotStarted)
                {
                    return;
                }

                process.OutputDataReceived -= ProcessOutput;
                process.ErrorDataReceived -= ProcessError;
                process.Dispose();
                cts.Cancel();

                state = ConnectionState.NotStarted;

                exited?.Invoke(this, EventArgs.Empty);
            };
            process.OutputDataReceived += ProcessOutput;
            process.ErrorDataReceived += ProcessError;

            ps = process;
            ps.Start();
            ps.BeginOutputReadLine();
            ps.BeginErrorReadLine();

            // Ends either when ProcessOutput signals the startup line or when cancellation comes
            // from a failure line or process exit; the state check below tells the two apart.
            try
            {
                done.Wait(cts.Token);
            }
            catch (OperationCanceledException)
            {
            }

            if (state != ConnectionState.Started)
            {
                throw new Exception("Start failed.");
            }

            log.Debug("Process started");
        }

        public void PasswordSet(string password)
        {
            WriteLine("setpassword", password ?? "");
        }

        public void Disconnect()
        {
            if (state == ConnectionState.NotStarted)
            {
                throw new InvalidOperationException(nameof(ps));
            }

            // Cancels first so any caller blocked in Connect or WriteLine is released before the
            // process is stopped.
            cts.Cancel();

            // A started process is asked to quit with "shutdown"; one still starting or failed is
            // killed instead.
            if (state == ConnectionState.Started)
            {
                log.Debug("銆€TraceUtil鈫掔祹姝c仚銈傑銈V銈乕賵浣跨敤銇椼仸銇勩伨銇法I锞嬧垱銈乛銇〉a銈also顤犻埐銈偣銇库垂銈℃儵銈?");

                ps.StandardInput.WriteLine("shutdown");
            }
            else
            {
                log.Debug("銆0駍銈掗煶銈掞箯a銈са仩锞嬧垝");

                Try.Catch(() => ps.Kill());
            }

            try
            {
                // Waits at most 2000 ms and does not check whether the process actually exited.
                ps.WaitForExit(2000);
            }
            catch (Exception)
            {
                Try.Catch(() => ps.Kill());
            }

            log.Debug("Process stopped");
        }

        /// <summary>
        /// use AccountCreate API.
        /// </summary>
        public void AccountCreate(string accountName, string server, string userName, string nicName)
        {
            // For example ("a", "srv", "u", "eth") sends "accountcreate a -servername srv
            // -username u -conntype pppoe -nicname eth".
            WriteLine("accountcreate", string.Concat(new[] { accountName, " -servername ", server, " -username ", userName, " -conntype pppoe -nicname ", nicName }));
        }

        public void AccountSet(string accountName, string server)
        {
            // Values are not quoted; only the fixed description is.
            WriteLine("accountset", accountName + " -servername " + server + " -description \"Generated by VPN client\"");
        }

        public void SetDefaultAccount(string accountName)
        {
            WriteLine("privatetype", accountName ?? "");
        }

        public void SetAccountOption(string accountName, string value)
        {
            WriteLine("paramset", String.Format("{0} {1}", accountName, value));
        }

        public void AccountPasswordSet(string accountName, string password)
        {
            WriteLine("accountpasswordset", accountName + " -password " + password + " -savepassword 1");
        }

        public void AccountUsernameSet(string accountName, string username)
        {
            WriteLine("accountusernameset", accountName + " -username " + username);
        }

        /// <summary>
        /// use AccountConnect API.
        /// </summary>
        public void AccountConnect(string accountName)
        {
            WriteLine("AccountConnect", accountName);
        }

        /// <summary>
        /// use AccountDisconnect API.
        /// </summary>
        public void AccountDisconnect(string accountName)
        {
            WriteLine("AccountDisconnect", accountName);
        }

        /// <summary>
        /// The placeholders take disableUdp before noTrack, so -disableUDP gets the disableUdp flag
        /// and -disableTracking gets noTrack.
        /// </summary>
        public void AccountDetailSet(string accountName, uint maxTCP, uint interval, bool half, bool disableUdp, bool noTrack)
        {
            WriteLine("AccountDetailSet", string.Format("{0} -maxTCP {1} -interval {2} -useHalfForAny {3} -disableUDP {4} -disableTracking {5}", accountName, maxTCP, interval, UmBool(half), UmBool(disableUdp), UmBool(noTrack)));
        }

        /// <summary>
        /// Converts a flag to the "1"/"0" form used in the command options.
        /// </summary>
        private static string UmBool(bool flag)
        {
            return flag ? "1" : "0";
        }

        public Dictionary<string, string> AccountGet(string accountName)
        {
            // Passing false for enabled keeps the reply lines of these queries out of the debug
            // log.
            return ConvertReturnDic(WriteLine("AccountGet", accountName, false));
        }

        public Dictionary<string, string> NicGetSetting(string nicName)
        {
            return ConvertReturnDic(WriteLine("NicGetSetting", nicName, false));
        }

        public Dictionary<string, string> AccountStatusGet(string accountName)
        {
            return ConvertReturnDic(WriteLine("AccountStatusGet", accountName, false));
        }

        /// <summary>
        /// Parses a reply into key/value pairs from lines with exactly one '|', trimming both
        /// sides. For example "Status | Connected" gives Status → Connected. Lines with no '|' or
        /// more than one are dropped, a repeated key keeps its last value, and a null result gives
        /// an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ConvertReturnDic(CommandResult stdout)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();

            if ((stdout != null) && (stdout.IsHaveStdout))
            {
                foreach (string line in stdout.Stdout.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] elm = line.Split('|');

                    if (elm.Length == 2)
                    {
                        dic[elm[0].Trim()] = elm[1].Trim();
                    }
                }
            }

            return dic;
        }

        public void NicEnable(string nicName)
        {
            WriteLine("NicEnable", nicName);
        }

        /// <summary>
        /// Unlike most commands, it returns the result, which is null if the wait was cancelled.
        /// </summary>
        public CommandResult NicCreate(string nicName)
        {
            return WriteLine("NicCreate", nicName);
        }

        /// <summary>
        /// Standard error lines are only reported; they do not end a command or change the state.
        /// </summary>
        private static void ProcessError(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                log.ErrorWithSentry("excep : " + e.Data, null);
            }
        }

        public void AccountRetrySet(string accountName, int retry, int interval)
        {
            WriteLine("AccountRetrySet", string.Format("{0} -retry {1} -interval {2}", accountName, retry, interval));
        }

        public void AccountStatusHide(string accountName)
        {
            WriteLine("AccountStatusHide", accountName);
        }

        /// <summary>
        /// Requires the Started state and sends "command options" as a single line. It returns the
        /// CommandResult built by ProcessOutput, or null if the token was cancelled before a reply
        /// finished. A null optstr sends just the command and a space.
        /// </summary>
        private CommandResult WriteLine(string command, string optstr = "", bool enabled = true)
        {
            lock (syncCommand)
            {
                Ready();

                currentCommand = command;
                this.enabled = enabled;
                result = null;
                done.Reset();

                // Line breaks are stripped so that one command is always one input line.
                ps.StandardInput.WriteLine(command + " " + optstr?.Replace("\r", "").Replace("\n", ""));

                try
                {
                    done.Wait(cts.Token);
                    return result;
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
            }
        }

        private void Ready()
        {
            if (state != ConnectionState.Started)
            {
                throw new InvalidOperationException("not Started");
            }
        }

        /// <summary>
        /// A stdout line equal to this ends a command successfully.
        /// </summary>
        private const string DoneMsg = "done.";

        /// <summary>
        /// Runs on the output-reading thread and advances the state machine that Connect and
        /// WriteLine wait on.
        /// </summary>
        private void ProcessOutput(object sender, DataReceivedEventArgs e)
        {
            const string error_process = "process: failed";

            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            if (enabled)
            {
                log.Debug("excep : " + e.Data);
            }

            // Startup counts only when the line is exactly "start VPN " + workingDirectory + "."
            // while starting.
            if (state == ConnectionState.Starting && e.Data == "start VPN " + workingDirectory + ".")
            {
                state = ConnectionState.Started;
                done.Set();
            }

            // A line starting with "> " plus the current command name and a space opens a fresh
            // buffer; the line itself is not stored.
            if (e.Data.StartsWith("> " + currentCommand + " "))
            {
                buffer = new StringBuilder();
                return;
            }

            // A line containing the failure marker fails the session at any time and releases
            // waiters without a result.
            if (e.Data.Contains(error_process))
            {
                log.Debug(error_process);
                state = ConnectionState.Failed;
                cts.Cancel();
                return;
            }

            if (buffer == null)
            {
                return;
            }

            buffer.AppendLine(e.Data);

            // Lines other than a terminator are collected and the command keeps waiting.
            if (!e.Data.StartsWith("error") && e.Data != DoneMsg)
            {
                return;
            }

            bool success = e.Data == DoneMsg;
            int value = 0;

            // An error line of the form "error:\t512KB/s" splits into "error" and "512KB/s", and
            // the rate becomes value 512; other error lines leave value at 0.
            if (!success)
            {
                string[] arr = e.Data.Split(new[] { ":\t" }, StringSplitOptions.None);

                if (arr.Length == 2 && arr[1].EndsWith("KB/s"))
                {
                    if (!int.TryParse(arr[1].Replace("KB/s", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        log.ErrorWithSentry("璜嬫眰銉囥兗銈裤伄瑙h烤銇笉鍒╁銇с仚 ", null, new Dictionary<string, string> { { "data", e.Data } });
                    }
                }
            }

            // The buffer includes the terminating line itself.
            result = new CommandResult(success, buffer.ToString(), value);
            done.Set();
        }

        /// <summary>
        /// Releases only the token source and the event; it does not stop the child process.
        /// </summary>
        public void Dispose()
        {
            cts.Dispose();
            done.Dispose();
        }

        /// <summary>
        /// Started is set only by the startup line and Failed only by a failure line; NotStarted
        /// holds before Connect and after the process exits.
        /// </summary>
        private enum ConnectionState
        {
            NotStarted,
            Starting,
            Started,
            Failed
        }
    }
}
