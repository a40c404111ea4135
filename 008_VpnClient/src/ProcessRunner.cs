/*
 * Runs an external MTU-detection helper that sits next to the executing assembly, sends it a
 * connection name on standard input, and reads its output lines to track the MTU it reports, its
 * pings and its start and connect events. TryStart builds the arguments and a temporary settings
 * file, starts the process with redirected streams, then blocks until the output handler signals
 * or a timeout passes. One AutoResetEvent links the flow: the output handler sets it on the first
 * pending ping and the Exited handler sets it after cleanup. TryStart and Stop both wait on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Calmedor.Common.Logging;
using Calmedor.Common;

internal class ProcessRunner
{
    /// <summary>
    /// Both timeouts are in milliseconds and are passed to WaitOne on the shared event.
    /// </summary>
    private readonly int startTimeout = 5000;
    private readonly int stopTimeout = 5000;

    private readonly ILogger _logger;
    private readonly bool _ignoreGlobalMtu;
    private Process _mtuProc;
    /// <summary>
    /// Counts failure lines; the fourth one makes the output handler request a graceful Stop.
    /// </summary>
    private int _failingPings;
    /// <summary>
    /// Goes up on one line ending and down on another; only the 0 to 1 step signals the event that
    /// TryStart waits on.
    /// </summary>
    private int _pendingPings;
    /// <summary>
    /// Starts as the constructor's value and is overwritten by parsed output; TryStart fails if it
    /// is still 0 after its wait.
    /// </summary>
    private int _currentMtu;
    private IPAddress _serverAddress;
    private string _connectionName;
    private string _mtuTempFile;
    private AutoResetEvent _mtuResetEvent;
    /// <summary>
    /// Latch that lets Connected fire only once per TryStart.
    /// </summary>
    private bool _foundExpectedTunMtu;

    internal event EventHandler Stopped;
    internal event EventHandler Started;
    internal event EventHandler Connected;

    internal ProcessRunner(ILogger logger = null, bool ignoreGlobalMtu = false, int mtu = 0)
    {
        _logger = logger != null ? logger.GetSubLogger("MtuDetector") : LoggerFactory.Get("MtuDetector");
        _ignoreGlobalMtu = ignoreGlobalMtu;
        _currentMtu = mtu;
    }

    internal bool TryStart(
        IPAddress serverAddress,
        string connectionName,
        out int processId,
        out int mtu)
    {
        _logger.Info("Searching for calmedor.mtu executable...");
        // A null argument keeps the value from an earlier call. serverAddress is dereferenced when
        // the arguments are built, so the first call must pass it.
        if (serverAddress != null)
        {
            _serverAddress = serverAddress;
        }
        if (connectionName != null)
        {
            _connectionName = connectionName;
        }
        // Counters, latch and event are reset on every start, so earlier state can't release this
        // start's wait.
        _pendingPings = 0;
        _failingPings = 0;
        processId = 0;
        mtu = 0;
        _mtuResetEvent = new AutoResetEvent(false);
        _foundExpectedTunMtu = false;

        List<string> args = new List<string> { GetString(390), GetString(398), GetString(404), GetString(412) };
        // The MTU is passed on only when it is non-zero.
        if (_currentMtu != 0)
        {
            args.Add(GetString(418));
            args.Add(_currentMtu.ToString());
        }
        if (_ignoreGlobalMtu)
        {
            args.Add(GetString(426));
        }

        try
        {
            _mtuTempFile = Path.GetTempFileName();
            File.WriteAllLines(_mtuTempFile, new[]
            {
                GetString(438),
                Configuration.GlobalConfig.Get(GetString(496)),
                GetString(528)
            });
        }
        catch
        {
            if (_mtuTempFile != null)
            {
                Try.Catch(() => File.Delete(_mtuTempFile));
            }
            _logger.Error(GetString(582), null);
            return false;
        }

        args.Add(GetString(644));
        args.Add("\"" + _mtuTempFile + "\"");
        string[] extraArgs = Configuration.GlobalConfig.Get<string[]>(GetString(654));
        for (int i = 0; i < extraArgs.Length; i++)
        {
            args.Add(GetString(682));
            args.Add(extraArgs[i]);
        }
        // IPv6 and IPv4 addresses use different format strings.
        args.Add(_serverAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? string.Format(GetString(712), _serverAddress)
            : string.Format(GetString(694), _serverAddress));

        string mtuTestDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        _mtuProc = new Process();
        var startInfo = _mtuProc.StartInfo;
        // The executable is picked by OS bitness from the assembly's own directory.
        startInfo.FileName = Path.Combine(mtuTestDirectory,
            Environment.Is64BitOperatingSystem ? GetString(758) : GetString(734));
        startInfo.Arguments = string.Join(GetString(782), args);
        startInfo.WorkingDirectory = mtuTestDirectory;
        startInfo.CreateNoWindow = true;
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        // Without EnableRaisingEvents the Exited handler never runs, and the temp file and event
        // are never cleaned up or set.
        _mtuProc.EnableRaisingEvents = true;
        _mtuProc.OutputDataReceived += _mtuProc_OutputDataReceived;
        // Standard error goes to the same handler, so markers are matched on either stream.
        _mtuProc.ErrorDataReceived += _mtuProc_OutputDataReceived;
        _mtuProc.Disposed += _mtuProc_Disposed;
        _mtuProc.Exited += _mtuProc_Exited;
        try
        {
            if (!_mtuProc.Start())
            {
                return false;
            }
            _mtuProc.BeginOutputReadLine();
            _mtuProc.BeginErrorReadLine();
        }
        catch
        {
            _logger.Error("TryingStart MTU detection process failed.", null);
            // Non-graceful, so the process is killed without sending a stop command.
            Stop(false);
            return false;
        }

        bool written = false;
        try
        {
            _mtuProc.StandardInput.WriteLine(_connectionName);
            _mtuProc.StandardInput.Flush();
            written = true;
        }
        catch { }

        // Success needs the write to succeed, a signal within startTimeout and a non-zero MTU. The
        // event may also have been set by Exited.
        if (!written || !_mtuResetEvent.WaitOne(startTimeout) || _currentMtu == 0)
        {
            _logger.Error(GetString(832), null);
            Stop(true);
            return false;
        }

        try
        {
            // If the process has exited, or was disposed and nulled by the handlers so that this
            // access throws, the start counts as failed.
            if (_mtuProc.HasExited)
            {
                return false;
            }
            processId = _mtuProc.Id;
            mtu = _currentMtu;
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal void Stop(bool graceful = true)
    {
        try
        {
            // When the check itself throws, Stop treats it as nothing left to stop.
            if (_mtuProc is null || _mtuProc.HasExited)
            {
                return;
            }
        }
        catch
        {
            return;
        }

        if (graceful)
        {
            _logger.Debug(GetString(860));
            bool sent = false;
            try
            {
                _mtuProc.StandardInput.WriteLine(GetString(886));
                _mtuProc.StandardInput.Flush();
                sent = true;
            }
            catch { }

            // A graceful stop succeeds only when Exited sets the event within stopTimeout.
            // Otherwise the code falls through to Kill.
            if (sent && _mtuResetEvent.WaitOne(stopTimeout))
            {
                return;
            }
            _logger.Debug(GetString(898));
        }

        _logger.Debug("Stopping MTU detection...");
        try
        {
            // Kill throws if the process has already exited; the catch also skips the wait in that
            // case. The Exited handler cleans up and disposes the process.
            _mtuProc.Kill();
            _mtuResetEvent.WaitOne(stopTimeout);
        }
        catch { }
    }

    private void _mtuProc_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
        // A null Data marks the end of a redirected stream.
        if (e.Data == null)
        {
            return;
        }

        _logger.Debug(e.Data);

        // The checks run in order and each returns, so a line that matches more than one marker is
        // handled by the first match.
        if (e.Data.EndsWith(GetString(978)))
        {
            _pendingPings++;
            if (_pendingPings == 1)
            {
                _logger.Debug(GetString(1024));
                _mtuResetEvent.Set();
            }
            return;
        }

        if (e.Data.EndsWith(GetString(1060)))
        {
            _pendingPings--;
            if (_pendingPings == 0)
            {
                _logger.Debug(GetString(1112));
            }
            return;
        }

        if (e.Data.Contains(GetString(1132)))
        {
            _failingPings++;
            // Stop runs on the output callback here. A graceful stop can block this callback for
            // up to stopTimeout.
            if (_failingPings >= 4)
            {
                _logger.Debug(GetString(1192));
                Stop(true);
            }
            return;
        }

        if (e.Data.Contains(GetString(1232)))
        {
            // Takes the text after the last colon. For example, a trailing ": 1400" parses to
            // 1400, because int.TryParse accepts leading spaces. A failed parse writes 0 into
            // _currentMtu.
            if (int.TryParse(e.Data.Substring(e.Data.LastIndexOf(':') + 1), out _currentMtu))
            {
                _logger.Debug(string.Format(GetString(1286), _currentMtu));
            }
            return;
        }

        if (e.Data.Contains(GetString(1332)))
        {
            Started?.Invoke(this, null);
            return;
        }

        // Any of three endings counts as connected. The latch below keeps later matches from
        // raising Connected again.
        if (e.Data.EndsWith(GetString(1370))
            || e.Data.EndsWith(GetString(1520))
            || e.Data.EndsWith(GetString(1646)))
        {
            if (_foundExpectedTunMtu)
            {
                return;
            }
            Connected?.Invoke(this, null);
            _foundExpectedTunMtu = true;
        }
    }

    private void _mtuProc_Disposed(object sender, EventArgs e)
    {
        // Clearing the reference lets Stop see that there is no process. The counters are reset
        // for the next start.
        _mtuProc = null;
        _pendingPings = 0;
        _failingPings = 0;
    }

    private void _mtuProc_Exited(object sender, EventArgs e)
    {
        // ExitCode is read before Dispose. Dispose raises Disposed, which nulls _mtuProc. The
        // event is set last, so waiters in TryStart and Stop resume only after cleanup and
        // Stopped.
        _logger.Info(string.Format(GetString(1838), _mtuProc.ExitCode));
        if (_mtuTempFile != null)
        {
            Try.Catch(() => File.Delete(_mtuTempFile));
        }
        _mtuProc.Dispose();
        Stopped?.Invoke(this, EventArgs.Empty);
        _mtuResetEvent.Set();
    }

    /// <summary>
    /// Looks up a string resource by its numeric id.
    /// </summary>
    private static string GetString(int id)
    {
        return Resources.StringResources.GetString(id);
    }
}
