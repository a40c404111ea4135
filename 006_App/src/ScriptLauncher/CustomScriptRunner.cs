/*
 * Runs the kill-switch on and off scripts named in settings, but only when a script is enabled,
 * exists on disk and its SHA-256 hash matches the expected hash in the settings payload.
 * VerifyAndRun and ApplyKillSwitch both pass their script to Run, which reports each step through
 * a ProgressReporter that logs it and forwards it to an optional notifier. RunScript then picks
 * how to start the file from its extension and starts it. Errors from starting a script are
 * reported as progress and logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Configuration;

namespace ScriptLauncher
{
    internal abstract partial class CustomScriptRunner
    {
        private static readonly ILogger Logger = LoggerFactory.Get(nameof(CustomScriptRunner));

        /// <summary>
        /// Returns null when the file is missing; otherwise returns the SHA-256 hash string that
        /// HashHelper computes from the file's contents.
        /// </summary>
        public static string ComputeFileHash(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            string hash;
            using (var algorithm = HashHelper.GetSha256())
            {
                hash = HashHelper.ComputeHash(algorithm, File.OpenRead(path));
            }
            return hash;
        }

        public static void VerifyAndRun(SettingsHolder settings, IProgressNotifier progress)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }
            // The expected hash is read through a lambda, so the payload is only fetched after the
            // enable and file-existence checks have passed.
            Run(settings.Settings.KillSwitch.KillSwitchOn, new ProgressReporter(progress), "KillSwitchOn", () => settings.GetSettingsData().GetPayload().KillSwitchOnHash);
        }

        public static void ApplyKillSwitch(SettingsHolder settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            // The reporter wraps a null notifier, so progress here goes only to the debug log.
            Run(settings.Settings.KillSwitch.KillSwitchOff, new ProgressReporter(null), "KillSwitchOff", () => settings.GetSettingsData().GetPayload().KillSwitchOffHash);
        }

        private static void Run(CustomScriptSettings script, IProgressNotifier progress, string name, Func<string> actual)
        {
            if (!script.Enable)
            {
                return;
            }
            Logger.Info($"{name} in progress.");
            progress.ProgressChanged(0, $"{name} in progress.");
            if (!File.Exists(script.Path))
            {
                progress.ProgressChanged(100, $"{name} not found");
                return;
            }
            // A file whose computed hash does not equal the payload value is not run. This keeps
            // an altered script at the configured path from executing.
            if (Try.Catch(() => ComputeFileHash(script.Path), null) != actual())
            {
                progress.ProgressChanged(100, $"{name} skipped, hash differs.");
                return;
            }
            try
            {
                RunScript(script);
                progress.ProgressChanged(100, $"{name} success.");
            }
            catch (Exception e)
            {
                progress.ProgressChanged(100, "Running failed.");
                Logger.ErrorWithSentry($"{name} error", e, null, null);
            }
        }

        private static void RunScript(CustomScriptSettings script)
        {
            var startInfo = new ProcessStartInfo();
            LaunchMode launchMode;
            // The extension is lowercased, so ".BAT" and ".Ps1" match the cases below.
            var extension = new FileInfo(script.Path).Extension.ToLower();
            switch (extension)
            {
                case ".cmd":
                case ".bat":
                    launchMode = LaunchMode.Batch;
                    startInfo.FileName = script.Path;
                    break;
                case ".ps1":
                    launchMode = LaunchMode.PowerShell;
                    startInfo.FileName = "powershell.exe";
                    // PowerShell gets the full path in quotes, so paths with spaces stay one
                    // argument; the working directory is set to the script's folder.
                    startInfo.Arguments = "-File \"" + script.Path + "\"";
                    break;
                default:
                    // This exception is caught in Run, which reports it as "Running failed." and
                    // logs it.
                    throw new Exception("File type not supported: " + extension);
            }

            startInfo.WorkingDirectory = Path.GetDirectoryName(script.Path);

            if (script.InvokeAs == CustomScriptInvokeAs.Admin)
            {
                startInfo.Verb = "runas";
            }

            bool awaitResult = false;

            // An admin script started from a process that is not elevated keeps shell execution,
            // so the "runas" verb can show the elevation prompt. For example, Admin plus Hidden in
            // an elevated process starts hidden, while the same settings in a normal process open
            // a visible prompt.
            bool needsElevationPrompt = script.InvokeAs == CustomScriptInvokeAs.Admin && !UacHelper.IsElevated;
            if (!needsElevationPrompt && script.Visibility == CustomScriptVisibility.Hidden)
            {
                awaitResult = true;
                startInfo.CreateNoWindow = true;
                // Shell execution is turned off because CreateNoWindow only takes effect when
                // UseShellExecute is false.
                startInfo.UseShellExecute = false;
            }

            Logger.Info($"Invoked script: {launchMode}; {script.Path}; {startInfo.Verb}; {awaitResult}");
            Process.Start(startInfo);
        }

        /// <summary>
        /// Logs every progress update at debug level before passing it to the wrapped notifier,
        /// which may be null.
        /// </summary>
        private class ProgressReporter : IProgressNotifier
        {
            private readonly IProgressNotifier inner;

            public ProgressReporter(IProgressNotifier inner)
            {
                this.inner = inner;
            }

            public void ProgressChanged(int percent, string message)
            {
                Logger.Debug($"{percent}%: {message}");
                inner?.ProgressChanged(percent, message);
            }
        }
    }
}
