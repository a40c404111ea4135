/*
 * Runs a configured script before or after a VPN connection, but only when the file's SHA-256
 * digest matches a recorded value. The two public entry points cast their untyped arguments and
 * pick either the KillSwitchOn or the KillSwitchOff script settings plus a stored-hash getter.
 * They hand these to RunHelper, which reports each outcome through a ProgressForwarder that logs
 * progress and optionally passes it on. RunScript then builds a ProcessStartInfo from the file
 * extension and the invoke and visibility settings, and starts the process without waiting for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Configuration;

namespace LaunchGuard;

internal abstract class LaunchHelpers
{
	private static readonly ILogger Logger;

	private enum RunByScriptExtenstionKind
	{
		CodeFile,
		PowerShell
	}

	/// <summary>
	/// Returns null when the file is missing; otherwise the stream is read through and disposed
	/// after hashing. A non-string argument throws InvalidCastException.
	/// </summary>
	public static string ComputeFileSha256(object path)
	{
		if (File.Exists((string)path))
		{
			using FileStream inputStream = File.OpenRead((string)path);
			using (System.Security.Cryptography.HashAlgorithm sha = Calmedor.Common.HashHelper.GetSha256())
			{
				return Calmedor.Common.HashHelper.ComputeHash(sha, inputStream);
			}
		}
		return null;
	}

	public static void LogKillSwitchStatus(object scriptsSettings, object monitor)
	{
		SettingsHolder holder = (SettingsHolder)scriptsSettings;
		if (holder == null)
		{
			throw new ArgumentNullException("scriptsSettings");
		}
		if (monitor == null)
		{
			throw new ArgumentNullException("monitor");
		}
		// The hash getter is a lambda, so the recorded value is read only after RunHelper has
		// found the file.
		RunHelper(holder.Settings.TBWBcgebK8.KillSwitchOn, new ProgressForwarder((IProgressReporter)monitor), "PreVpnConnect", () => holder.UxCFPjREnv2().Sx8GTELdMt().BHXGPeiVmF);
	}

	public static void LogSettingsStatus(object scriptsSettings)
	{
		SettingsHolder holder = (SettingsHolder)scriptsSettings;
		if (holder == null)
		{
			throw new ArgumentNullException("scriptsSettings");
		}
		// Passing null to ProgressForwarder means progress for this script is only written to the
		// debug log.
		RunHelper(holder.Settings.TBWBcgebK8.KillSwitchOff, new ProgressForwarder(null), "PostVpnConnect", () => holder.UxCFPjREnv2().Sx8GTELdMt().FTAGR3JNFS);
	}

	/// <summary>
	/// A disabled script returns silently with no progress report, while every later exit reports
	/// 100.
	/// </summary>
	private static void RunHelper(ScriptSettings script, IProgressReporter monitor, string name, Func<string> getHash)
	{
		if (!script.Enable)
		{
			return;
		}
		Logger.Info("Start " + name + " script ...");
		monitor.ProgressChanged(0, "Start " + name + " script ...");
		if (!File.Exists(script.Path))
		{
			monitor.ProgressChanged(100, name + " - File not found");
			return;
		}
		// Any exception while hashing becomes null, and the string comparison is ordinal and
		// case-sensitive.
		if (Calmedor.Common.Try.Catch<string>(() => ComputeFileSha256(script.Path), (string)null) != getHash())
		{
			monitor.ProgressChanged(100, "Cannot run " + name + " script - Hash doesn't match the recorded one!");
			return;
		}
		try
		{
			RunScript(script);
			monitor.ProgressChanged(100, name + " script finished.");
		}
		catch (Exception e)
		{
			monitor.ProgressChanged(100, "Error occured.");
			Logger.ErrorWithSentry("An error has occurred while running the " + name + " script.", e, null, null);
		}
	}

	private static void RunScript(ScriptSettings script)
	{
		string fileName = null;
		RunByScriptExtenstionKind runByScriptExtenstionKind;
		// The extension is lower-cased so ".PS1" matches. A path with no extension yields an empty
		// string and reaches the default throw, which RunHelper catches and logs.
		string extension = new FileInfo(script.Path).Extension.ToLower();
		switch (extension)
		{
		case ".0":
		case ".1":
			runByScriptExtenstionKind = RunByScriptExtenstionKind.CodeFile;
			break;
		case ".ps1":
			fileName = "powershell";
			runByScriptExtenstionKind = RunByScriptExtenstionKind.PowerShell;
			break;
		default:
			throw new Exception("Unrecognized file type: " + extension);
		}
		ProcessStartInfo val = new ProcessStartInfo();
		if (runByScriptExtenstionKind == RunByScriptExtenstionKind.CodeFile)
		{
			val.FileName = script.Path;
		}
		else
		{
			val.FileName = fileName;
			val.Arguments = "-ExecutionPolicy Bypass -File \"" + script.Path + "\"";
		}
		val.WorkingDirectory = Path.GetDirectoryName(script.Path);
		if (script.InvokeAs == CustomScriptInvokeAs.Admin)
		{
			val.Verb = "runas";
		}
		// Hiding the window needs UseShellExecute false, which makes the runas verb ignored. So a
		// window is hidden only when no elevation request is needed: the script is not set to
		// Admin, or the process is already elevated.
		if (script.InvokeAs != CustomScriptInvokeAs.Admin || UacHelper.IsElevated)
		{
			if (script.Visibility == CustomScriptVisibility.Hidden)
			{
				val.CreateNoWindow = true;
				val.UseShellExecute = false;
			}
		}
		// Verb stays null unless InvokeAs is Admin, so the log shows an empty InvokeAs value for
		// normal runs.
		Logger.Info($"Run the script: {((runByScriptExtenstionKind == RunByScriptExtenstionKind.CodeFile) ? "Code-script file" : "PowerShell-script file")} \"{script.Path}\" (InvokeAs: {val.Verb}, Hidden: {val.CreateNoWindow})");
		Process.Start(val);
	}

	private class ProgressForwarder : IProgressReporter
	{
		private readonly IProgressReporter inner;

		public ProgressForwarder(IProgressReporter inner)
		{
			this.inner = inner;
		}

		public void ProgressChanged(int progress, string message)
		{
			Logger.Debug(string.Format("Progress: {0} - {1}", progress, message));
			// inner may be null, in which case only the debug log records progress.
			inner?.ProgressChanged(progress, message);
		}
	}
}
