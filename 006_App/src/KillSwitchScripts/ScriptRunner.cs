/*
 * Runs the custom script configured for turning a kill switch on or off. EnableKillSwitch and
 * DisableKillSwitch take the KillSwitchOn or KillSwitchOff script from the profile's settings and
 * pass it to RunScript. With it they pass a progress reporter, a label and a delegate returning
 * the string the script's hash must equal. RunScript skips disabled, missing or mismatching
 * scripts. ExecuteScript then builds a ProcessStartInfo from the file extension, the invoke-as
 * setting and the visibility setting, and starts the process without waiting for it. Every
 * progress update goes through ProgressForwarder, which also writes it to the shared static
 * Logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using App.Reporting;
using KillSwitchSettings;
using SettingsProtection;
using Credentials;
using CustomScripts;

namespace KillSwitchScripts;

internal abstract class ScriptRunner
{
	/// <summary>
	/// Direct starts the script file itself; CommandShell starts a resource-named program with the
	/// script path wrapped in resource-provided argument text.
	/// </summary>
	private enum LaunchMode
	{
		Direct,
		CommandShell
	}

	/// <summary>
	/// Assigned once in the static constructor and read by ProgressForwarder as well as by the
	/// runner's own methods.
	/// </summary>
	private static readonly object Logger;

	/// <summary>
	/// Returns null when no file exists at the path; otherwise returns the SHA-256 hash of its
	/// whole contents as a string produced by HashHelper.
	/// </summary>
	public static string ComputeFileHash(object e)
	{
		if (!FileExists(e))
		{
			return null;
		}
		// Both the algorithm and the read stream are disposed when the hash returns or throws.
		using (HashAlgorithm i = (HashAlgorithm)CreateSha256())
		using (Stream stream = (Stream)OpenFileStream(e))
		{
			return (string)HashStream(i, stream);
		}
	}

	/// <summary>
	/// Both arguments are required and throw ArgumentNullException when null; the reporter is
	/// wrapped so updates are logged and forwarded.
	/// </summary>
	public static void EnableKillSwitch(object e, object i)
	{
		EnableContext p = new EnableContext();
		p.Profile = (AppConfiguration.IAppConfiguration)e;
		if (p.Profile == null)
		{
			throw new ArgumentNullException(ResourceLoader.StringResources.GetString(14146));
		}
		if (i == null)
		{
			throw new ArgumentNullException((string)GetResourceString(14166));
		}
		// The enable path compares the hash against the Server value from the profile's loaded
		// credentials.
		RunScript(((KillSwitch2)GetScriptSettings(GetSettings(p.Profile))).KillSwitchOn, new ProgressForwarder((IProgressReporter)i), GetResourceString(14186), p.GetProfileName);
	}

	/// <summary>
	/// Passes a forwarder with no inner reporter, so progress is only logged. The hash is compared
	/// against the credentials' Token value.
	/// </summary>
	public static void DisableKillSwitch(object e)
	{
		DisableContext o = new DisableContext();
		o.Profile = (AppConfiguration.IAppConfiguration)e;
		if (o.Profile == null)
		{
			throw new ArgumentNullException((string)GetResourceString(14146));
		}
		RunScript(GetKillSwitchOff(GetScriptSettings(o.Profile.Settings)), new ProgressForwarder(null), ResourceLoader.StringResources.GetString(14214), o.GetTargetName);
	}

	/// <summary>
	/// Reports 0 when it starts and 100 at each outcome: missing file, hash mismatch, success or
	/// failure. A disabled script returns before any log or progress call.
	/// </summary>
	private static void RunScript(object e, object i, object o, Func<string> p)
	{
		ScriptContext s = new ScriptContext();
		s.Script = (CustomScript)e;
		if (!s.Script.Enable)
		{
			return;
		}
		((ILogger)Logger).Info(string.Concat(ResourceLoader.StringResources.GetString(14244), (string)o, ResourceLoader.StringResources.GetString(14282)));
		((IProgressReporter)i).ProgressChanged(0, string.Concat(ResourceLoader.StringResources.GetString(14244), (string)o, ResourceLoader.StringResources.GetString(14282)));
		if (!File.Exists(s.Script.Path))
		{
			((IProgressReporter)i).ProgressChanged(100, string.Concat((string)o, ResourceLoader.StringResources.GetString(14306)));
			return;
		}
		// The hash is computed through Try.Catch with a null fallback, so a failed computation
		// gives null. It then only passes if the delegate also returns null; any other difference
		// stops the run.
		if (Try.Catch<string>(new Func<string>(s.ComputeScriptHash), null) != p())
		{
			((IProgressReporter)i).ProgressChanged(100, string.Concat(ResourceLoader.StringResources.GetString(14424), (string)o, ResourceLoader.StringResources.GetString(14462)));
			return;
		}
		// Errors from ExecuteScript, including an unsupported extension, are reported and sent to
		// the error log with Sentry, not rethrown.
		try
		{
			ExecuteScript(s.Script);
			((IProgressReporter)i).ProgressChanged(100, string.Concat((string)o, ResourceLoader.StringResources.GetString(14550)));
		}
		catch (Exception t)
		{
			((IProgressReporter)i).ProgressChanged(100, ResourceLoader.StringResources.GetString(14614));
			LoggerExtensions.ErrorWithSentry((ILogger)Logger, string.Concat(ResourceLoader.StringResources.GetString(14690), (string)o, ResourceLoader.StringResources.GetString(14720)), t, null, null);
		}
	}

	private static void ExecuteScript(object e)
	{
		// FileInfo.Extension includes the leading dot. Lowering it makes, for example, ".BAT" and
		// ".bat" match the same resource string.
		string i = ((string)GetExtension(new FileInfo(((CustomScript)e).Path))).ToLower();
		LaunchMode mode;
		if (i == (string)GetResourceString(14738) || i == (string)GetResourceString(14750))
		{
			mode = LaunchMode.Direct;
		}
		else if (StringEquals(i, GetResourceString(14762)))
		{
			mode = LaunchMode.CommandShell;
		}
		else
		{
			// Any extension not matched above ends here; RunScript's catch reports it as a
			// failure.
			throw new Exception(string.Concat((string)GetResourceString(14774), i));
		}
		ProcessStartInfo processStartInfo = new ProcessStartInfo();
		if (mode == LaunchMode.Direct)
		{
			processStartInfo.FileName = (string)GetPath(e);
		}
		else
		{
			SetFileName(processStartInfo, GetResourceString(14820));
			processStartInfo.Arguments = (string)ConcatStrings(GetResourceString(14852), ((CustomScript)e).Path, GetResourceString(14870));
		}
		// The working directory is the script's own folder, so relative paths inside the script
		// resolve next to it.
		SetWorkingDirectory(processStartInfo, GetDirectory(GetPath(e)));
		// Admin scripts get a resource-provided verb, used to request elevation.
		if (GetInvokeAs(e) == CustomScriptInvokeAs.Admin)
		{
			SetVerb(processStartInfo, ResourceLoader.StringResources.GetString(14876));
		}
		bool hidden = false;
		// This is false only for an Admin script when the current process is not elevated. In that
		// case the hidden setting is ignored, so the shell-executed, elevated start keeps its
		// defaults.
		if (GetInvokeAs(e) == CustomScriptInvokeAs.User || IsElevated() || GetInvokeAs(e) != CustomScriptInvokeAs.Admin)
		{
			if (GetVisibility(e) == CustomScriptVisibility.Hidden)
			{
				hidden = true;
				SetCreateNoWindow(processStartInfo, true);
				SetUseShellExecute(processStartInfo, false);
			}
		}
		// The log line records the mode label, script path, verb (null when not Admin) and whether
		// the window was hidden.
		LogInfo(Logger, string.Format((string)GetResourceString(14890), new object[4]
		{
			(mode == LaunchMode.Direct) ? GetResourceString(15008) : GetResourceString(15000),
			GetPath(e),
			processStartInfo.Verb,
			hidden
		}));
		// The returned Process is discarded, so the script's exit and exit code are not observed
		// here.
		StartProcess(processStartInfo);
	}

	/// <summary>
	/// Resources and services are initialized before the logger is fetched, because the logger's
	/// name is itself a resource string.
	/// </summary>
	static ScriptRunner()
	{
		InitializeLibrary();
		InitializeServices();
		Logger = GetLogger(ResourceLoader.StringResources.GetString(15018));
	}

	internal static bool FileExists(object e)
	{
		return File.Exists((string)e);
	}

	internal static object CreateSha256()
	{
		return HashHelper.GetSha256();
	}

	internal static object OpenFileStream(object e)
	{
		return File.OpenRead((string)e);
	}

	internal static object HashStream(object e, object i)
	{
		return HashHelper.ComputeHash((HashAlgorithm)e, (Stream)i);
	}

	internal static object GetResourceString(int e)
	{
		return ResourceLoader.StringResources.GetString(e);
	}

	internal static object GetSettings(object e)
	{
		return ((AppConfiguration.IAppConfiguration)e).Settings;
	}

	internal static object GetScriptSettings(object e)
	{
		return ((Settings)e).CustomScripts;
	}

	internal static object GetKillSwitchOff(object e)
	{
		return ((KillSwitch2)e).KillSwitchOff;
	}

	internal static object GetExtension(object e)
	{
		return ((FileSystemInfo)e).Extension;
	}

	internal static bool StringEquals(object e, object i)
	{
		return (string)e == (string)i;
	}

	internal static object GetPath(object e)
	{
		return ((CustomScript)e).Path;
	}

	internal static void SetFileName(object e, object i)
	{
		((ProcessStartInfo)e).FileName = (string)i;
	}

	internal static object ConcatStrings(object e, object i, object o)
	{
		return string.Concat((string)e, (string)i, (string)o);
	}

	internal static object GetDirectory(object e)
	{
		return Path.GetDirectoryName((string)e);
	}

	internal static void SetWorkingDirectory(object e, object i)
	{
		((ProcessStartInfo)e).WorkingDirectory = (string)i;
	}

	internal static CustomScriptInvokeAs GetInvokeAs(object e)
	{
		return ((CustomScript)e).InvokeAs;
	}

	internal static void SetVerb(object e, object i)
	{
		((ProcessStartInfo)e).Verb = (string)i;
	}

	internal static bool IsElevated()
	{
		return UacHelper.IsElevated;
	}

	internal static CustomScriptVisibility GetVisibility(object e)
	{
		return ((CustomScript)e).Visibility;
	}

	internal static void SetCreateNoWindow(object e, bool i)
	{
		((ProcessStartInfo)e).CreateNoWindow = i;
	}

	internal static void SetUseShellExecute(object e, bool i)
	{
		((ProcessStartInfo)e).UseShellExecute = i;
	}

	internal static void LogInfo(object e, object i)
	{
		((ILogger)e).Info((string)i);
	}

	internal static object StartProcess(object e)
	{
		return Process.Start((ProcessStartInfo)e);
	}

	internal static void InitializeLibrary()
	{
		ResourceLoader.StringResources.Initialize();
	}

	internal static void InitializeServices()
	{
		Startup5.Bootstrap2.Run2();
	}

	internal static object GetLogger(object e)
	{
		return LoggerFactory.Get((string)e);
	}

	/// <summary>
	/// Adapts an optional inner reporter so every update is also written at debug level.
	/// </summary>
	private class ProgressForwarder : IProgressReporter
	{
		private readonly object inner;

		public ProgressForwarder(IProgressReporter e)
		{
			ResourceLoader.StringResources.Initialize();
			Startup5.Bootstrap2.Run2();
			inner = e;
		}

		/// <summary>
		/// The value and message are logged first, then forwarded only when an inner reporter was
		/// supplied.
		/// </summary>
		public void ProgressChanged(int e, string i)
		{
			LogDebug(ScriptRunner.Logger, FormatString(GetLocalizedString(30288), e, i));
			object obj = inner;
			if (obj == null)
			{
				return;
			}
			((IProgressReporter)obj).ProgressChanged(e, i);
		}

		internal static object GetLocalizedString(int e)
		{
			return ResourceLoader.StringResources.GetString(e);
		}

		internal static object FormatString(object e, object i, object o)
		{
			return string.Format((string)e, i, o);
		}

		internal static void LogDebug(object e, object i)
		{
			((ILogger)e).Debug((string)i);
		}
	}

	/// <summary>
	/// Captures the profile so GetProfileName can be passed to RunScript as a delegate and
	/// evaluated only after the script's hash is known.
	/// </summary>
	private sealed class EnableContext
	{
		public AppConfiguration.IAppConfiguration Profile;

		public EnableContext()
		{
			EnsureLibraryInitialized();
			EnsureServicesInitialized();
		}

		/// <summary>
		/// Loads the credentials from the profile's config store on each call and returns their
		/// Server field.
		/// </summary>
		internal string GetProfileName()
		{
			return (string)GetSettingName(((SettingsProtector)GetProfileSettings(Profile)).LoadCredentials());
		}

		internal static void EnsureLibraryInitialized()
		{
			ResourceLoader.StringResources.Initialize();
		}

		internal static void EnsureServicesInitialized()
		{
			Startup5.Bootstrap2.Run2();
		}

		internal static object GetProfileSettings(object e)
		{
			return ((AppConfiguration.IAppConfiguration)e).GetConfigStore();
		}

		internal static object GetSettingName(object e)
		{
			return ((AccountCredentials)e).Server;
		}
	}

	/// <summary>
	/// Same role as EnableContext, for the disable path.
	/// </summary>
	private sealed class DisableContext
	{
		public AppConfiguration.IAppConfiguration Profile;

		public DisableContext()
		{
			EnsureLibraryInitialized();
			Startup5.Bootstrap2.Run2();
		}

		/// <summary>
		/// Loads the credentials from the profile's config store and returns their Token field.
		/// </summary>
		internal string GetTargetName()
		{
			return (string)GetValue(GetDisplayName(GetProfileSettings(Profile)));
		}

		internal static void EnsureLibraryInitialized()
		{
			ResourceLoader.StringResources.Initialize();
		}

		internal static object GetProfileSettings(object e)
		{
			return ((AppConfiguration.IAppConfiguration)e).GetConfigStore();
		}

		internal static object GetDisplayName(object e)
		{
			return ((SettingsProtector)e).LoadCredentials();
		}

		internal static object GetValue(object e)
		{
			return ((AccountCredentials)e).Token;
		}
	}

	/// <summary>
	/// Holds the script so ComputeScriptHash can be passed to Try.Catch as a delegate.
	/// </summary>
	private sealed class ScriptContext
	{
		public CustomScript Script;

		public ScriptContext()
		{
			EnsureLibraryInitialized();
			EnsureServicesInitialized();
		}

		/// <summary>
		/// Goes through ComputeFileHash, so it returns null if the file disappears after
		/// RunScript's existence check.
		/// </summary>
		internal string ComputeScriptHash()
		{
			return (string)GetFileHash(GetScriptPath(Script));
		}

		internal static void EnsureLibraryInitialized()
		{
			ResourceLoader.StringResources.Initialize();
		}

		internal static void EnsureServicesInitialized()
		{
			Startup5.Bootstrap2.Run2();
		}

		internal static object GetScriptPath(object e)
		{
			return ((CustomScript)e).Path;
		}

		internal static object GetFileHash(object e)
		{
			return ScriptRunner.ComputeFileHash(e);
		}
	}
}
