/*
 * Starts an external executable with extra management arguments and redirected standard streams,
 * then drives it by writing one command line to its standard input and waiting for a reply block
 * on its standard output. Start2 blocks until the output handler sees a ready line that matches
 * the arguments, which moves the state from Starting to Running. SendCommand sends one command at
 * a time under a lock and then blocks on the shared signal. The output handler sets that signal
 * once a terminator line completes the reply, or the token is cancelled when the process exits or
 * Stop runs. The public Log and Get methods are thin wrappers that pass a command name and a
 * formatted argument to SendCommand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using Calmedor.Common;

namespace ProcessHost {
  internal class ManagedProcess: IDisposable {
    private enum ProcessState {
      Stopped = 0,
      Starting = 1,
      Running = 2
    }

    private readonly string path;
    private readonly string args;
    /// <summary>
    /// Shared by startup and command replies: Start2 and SendCommand reset it before waiting, and
    /// the output handler sets it.
    /// </summary>
    private readonly ManualResetEventSlim signal;
    /// <summary>
    /// Cancelled when the process exits or Stop runs, so any Wait blocked on the signal returns at
    /// once.
    /// </summary>
    private CancellationTokenSource cancelSource;
    private static readonly Logger logger = new Logger("OvpnProcessRunner", "C:\\ProgramData\\CalmeDor-VPN\\ovpn-log.txt");
    private Process process;
    private ProcessState state;
    private readonly object syncRoot = new object();
    private string currentCommand;
    /// <summary>
    /// Reply buffer; it stays null until the first header line arrives, so output that comes before
    /// any command is dropped.
    /// </summary>
    private StringBuilder output;
    /// <summary>
    /// Written by the output thread and read by SendCommand after the signal is set.
    /// </summary>
    private ProcessResult result;
    private bool logOutput;

    public event EventHandler Exited;

    public ManagedProcess(string path, string args) {
      if(path == null) {
        throw new ArgumentNullException("path");
      }
      if(args == null) {
        throw new ArgumentNullException("args");
      }
      this.path = path;
      this.args = args;
      this.signal = new ManualResetEventSlim();
      this.cancelSource = new CancellationTokenSource();
    }

    /// <summary>
    /// Turns reply lines of the form "key | value" into trimmed pairs, so " a | b " gives key "a"
    /// and value "b". A line with one or three or more bars is skipped, a repeated key keeps its
    /// last value, and a null result gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> ParseKeyValues(ProcessResult processResult) {
      Dictionary<string, string> values = new Dictionary<string, string>();
      if(processResult != null && processResult.RkTMt0wlD()) {
        string[] lines = processResult.SiBNNL090K().Split(new string[] {
          Environment.NewLine
        }, StringSplitOptions.RemoveEmptyEntries);
        foreach(string line in lines) {
          string[] parts = line.Split('|');
          if(parts.Length == 2) {
            values[parts[0].Trim()] = parts[1].Trim();
          }
        }
      }
      return values;
    }

    private static void OnErrorDataReceived(object sender, DataReceivedEventArgs e) {
      if(!string.IsNullOrEmpty(e.Data)) {
        ManagedProcess.logger.Error(ResourceLookup.SwsjsN254q(1330) + e.Data);
      }
    }

    private void OnOutputDataReceived(object sender, DataReceivedEventArgs e) {
      if(string.IsNullOrEmpty(e.Data)) {
        return;
      }
      if(this.logOutput) {
        ManagedProcess.logger.Debug(ResourceLookup.SwsjsN254q(1330) + e.Data);
      }
      // The ready line is only accepted while Starting and must equal the formatted text exactly,
      // arguments included.
      if(this.state == ProcessState.Starting && e.Data == string.Format(ResourceLookup.SwsjsN254q(1358), this.args)) {
        this.state = ProcessState.Running;
        this.signal.Set();
      }
      // A header line for the current command starts a new buffer and is not itself stored in the
      // reply.
      if(e.Data.StartsWith(string.Format(ResourceLookup.SwsjsN254q(1422), this.currentCommand))) {
        this.output = new StringBuilder();
        return;
      }
      if(this.output == null) {
        return;
      }
      this.output.AppendLine(e.Data);
      // Lines that are not a success or error terminator only accumulate in the buffer.
      if(!e.Data.StartsWith(ResourceLookup.SwsjsN254q(1476)) && e.Data != ResourceLookup.SwsjsN254q(1536)) {
        return;
      }
      bool success = e.Data == ResourceLookup.SwsjsN254q(1536);
      int code = 0;
      // Error lines are split on ':', and a second part such as "42em" gives code 42. If the line
      // has another colon count or lacks the "em" suffix, the code stays 0. If the number fails to
      // parse, TryParse leaves the code at 0 and the failure is logged and reported.
      if(!success) {
        string[] parts = e.Data.Split(new string[] {
          ":"
        }, StringSplitOptions.None);
        if(parts.Length == 2 && parts[1].EndsWith("em")) {
          if(!int.TryParse(parts[1].Replace("em", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out code)) {
            ManagedProcess.logger.Error(ResourceLookup.SwsjsN254q(1644));
            ComLib.LogEntry entry = new ComLib.LogEntry();
            entry.Message = ResourceLookup.SwsjsN254q(1644);
            entry.Level = ComLib.LogLevel.Error;
            SentryLogger.Me.EnqueueLogEntry(entry, new Dictionary<string, string> {
              { ResourceLookup.SwsjsN254q(1722), e.Data }
            });
          }
        }
      }
      // The reply is built even on failure, so callers get the buffered text with success false.
      this.result = new ProcessResult(success, this.output.ToString(), code);
      this.signal.Set();
    }

    private void EnsureRunning() {
      if(this.state != ProcessState.Running) {
        throw new InvalidOperationException(ResourceLookup.SwsjsN254q(1734));
      }
    }

    /// <summary>
    /// Holds the lock for the whole round trip, so a second caller waits until the first reply
    /// arrives. This keeps currentCommand, logOutput and result from being overwritten mid-reply.
    /// It returns null if the wait is cancelled.
    /// </summary>
    private ProcessResult SendCommand(string command, string argument, bool logOutput = true) {
      lock(this.syncRoot) {
        this.EnsureRunning();
        this.currentCommand = command;
        this.logOutput = logOutput;
        this.result = null;
        this.signal.Reset();
        // Line breaks become spaces so the argument cannot become extra input lines that the
        // process would read as further commands. A null argument sends the command followed by a
        // single space.
        string safeArgument = (argument ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        this.process.StandardInput.WriteLine(command + " " + safeArgument);
        try {
          this.signal.Wait(this.cancelSource.Token);
        } catch(OperationCanceledException) {
          return null;
        }
        return this.result;
      }
    }

    /// <summary>
    /// Gives lowercase text, unlike bool.ToString, which gives "True" and "False".
    /// </summary>
    private static string FormatBool(bool value) => (!value) ? "false" : "true";

    public bool IsRunning() => this.state == ProcessState.Running;

    public void Start2() {
      if(this.state != ProcessState.Stopped) {
        throw new InvalidOperationException(ResourceLookup.SwsjsN254q(1812));
      }
      ManagedProcess.logger.Debug(ResourceLookup.SwsjsN254q(1866));
      // A token cancelled in an earlier run would make the wait below throw at once, so a fresh
      // source is made.
      if(this.cancelSource.IsCancellationRequested) {
        this.cancelSource = new CancellationTokenSource();
      }
      this.signal.Reset();
      this.state = ProcessState.Starting;
      Process proc = new Process();
      proc.StartInfo = new ProcessStartInfo(this.path, this.args + " " + "--management 127.0.0.1 0 autodetect") {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardError = true,
        RedirectStandardOutput = true,
        RedirectStandardInput = true,
      };
      proc.EnableRaisingEvents = true;
      // When the process exits while not Stopped, the handler detaches the stream handlers,
      // disposes the process and cancels pending waits. It then marks the state Stopped and raises
      // Exited.
      proc.Exited += (sender, e) => {
        if(this.state == ProcessState.Stopped) {
          return;
        }
        proc.OutputDataReceived -= this.OnOutputDataReceived;
        proc.ErrorDataReceived -= ManagedProcess.OnErrorDataReceived;
        proc.Dispose();
        this.cancelSource.Cancel();
        this.state = ProcessState.Stopped;
        EventHandler handler = this.Exited;
        if(handler != null) {
          handler(this, EventArgs.Empty);
        }
      };
      proc.OutputDataReceived += this.OnOutputDataReceived;
      proc.ErrorDataReceived += new DataReceivedEventHandler(ManagedProcess.OnErrorDataReceived);
      this.process = proc;
      proc.Start();
      proc.BeginOutputReadLine();
      proc.BeginErrorReadLine();
      // If the process exits before the ready line, the token is cancelled and the state is not
      // Running, so the check below throws.
      try {
        this.signal.Wait(this.cancelSource.Token);
      } catch(OperationCanceledException) {
      }
      if(this.state != ProcessState.Running) {
        throw new Exception("Unable to open OVPN process.");
      }
      ManagedProcess.logger.Debug(ResourceLookup.SwsjsN254q(2006));
    }

    /// <summary>
    /// Throws when already Stopped. Cancelling first releases any caller blocked in SendCommand or
    /// Start2.
    /// </summary>
    public void Stop() {
      if(this.state == ProcessState.Stopped) {
        throw new InvalidOperationException("OVPN process is not opened.");
      }
      this.cancelSource.Cancel();
      // A running process is asked to stop through its input. One still starting is killed.
      if(this.state == ProcessState.Running) {
        ManagedProcess.logger.Debug("Closing OVPN process.");
        this.process.StandardInput.WriteLine("signal SIGTERM");
      } else {
        ManagedProcess.logger.Debug("Killing OVPN process.");
        Try.Catch(() => this.process.Kill());
      }
      // Waits up to 2000 ms for the exit. If the wait throws, the process is killed.
      try {
        this.process.WaitForExit(2000);
      } catch(Exception) {
        Try.Catch(() => this.process.Kill());
      }
      ManagedProcess.logger.Debug(ResourceLookup.SwsjsN254q(2122));
    }

    public void Log(string message) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2138), message);
    }

    public void LogEntry(string first, string second, string third, string fourth) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2168), string.Format(ResourceLookup.SwsjsN254q(2198), new object[] {
        first, second, third, fourth
      }));
    }

    public void LogKeyValue(string key, string value) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2320), string.Format(ResourceLookup.SwsjsN254q(2360), key, value));
    }

    public void LogKeyValueTagged(string key, string value) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2424), string.Format(ResourceLookup.SwsjsN254q(2464), key, value));
    }

    public void LogInfo(string message) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2502), message);
    }

    public void LogTrace(string message) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2534), message);
    }

    public void LogStatusReport(string name, uint first, uint second, bool firstFlag, bool secondFlag) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2572), string.Format(ResourceLookup.SwsjsN254q(2608), new object[] {
        name, first, second, FormatBool(firstFlag), FormatBool(secondFlag)
      }));
    }

    /// <summary>
    /// Output logging is turned off for this reply. A cancelled wait yields an empty dictionary
    /// through ParseKeyValues.
    /// </summary>
    public Dictionary<string, string> GetSettings(string name) {
      return ManagedProcess.ParseKeyValues(this.SendCommand(ResourceLookup.SwsjsN254q(2826), name, false));
    }

    public Dictionary<string, string> GetSummary(string name) {
      return ManagedProcess.ParseKeyValues(this.SendCommand(ResourceLookup.SwsjsN254q(2856), name, false));
    }

    public void LogError(string message) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2892), message);
    }

    public ProcessResult Execute(string argument) {
      return this.SendCommand(ResourceLookup.SwsjsN254q(2914), argument);
    }

    public void LogProgress(string name, int current, int total) {
      this.SendCommand(ResourceLookup.SwsjsN254q(2936), string.Format(ResourceLookup.SwsjsN254q(2970), name, current, total));
    }

    public void LogFatal(string message) {
      this.SendCommand(ResourceLookup.SwsjsN254q(3028), message);
    }

    /// <summary>
    /// Releases only the token source and the signal. The process is disposed by the exit handler.
    /// </summary>
    public void Dispose() {
      this.cancelSource.Dispose();
      this.signal.Dispose();
    }
  }
}
