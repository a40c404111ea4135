using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Helpers;
using Microsoft.Win32;

/// <summary>
/// A single instance serves every call, so all clients share the static logger and configuration,
/// and exception details are sent back in faults.
/// </summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
internal class ConfigurationService : IConfiguration
{
	private static readonly ILogger Log = new Logger(TextTable.RrUsWfDeJ9(1340), TextTable.RrUsWfDeJ9(242));

	/// <summary>
	/// Each read goes through ServiceContext.Instance, so every method uses whatever configuration
	/// that context holds at the moment of the call.
	/// </summary>
	private static Calmedor.VpnLib.Settings.Configuration Configuration
	{
		get
		{
			return ServiceContext.Instance.Configuration;
		}
	}

	public static void ResolveCurrentUser(IntPtr userToken)
	{
		if (userToken == IntPtr.Zero)
			throw new ArgumentOutOfRangeException(TextTable.RrUsWfDeJ9(1050), TextTable.RrUsWfDeJ9(1072));
		string folder = null;
		string userName = null;
		WindowsIdentity identity = null;
		try
		{
			// The identity is only needed for its Name, so it is disposed in the finally block
			// even if reading the name throws.
			identity = new WindowsIdentity(userToken);
			userName = identity.Name;
		}
		finally
		{
			identity?.Dispose();
		}
		// If no stored record matches the user name, folder stays null and nothing is initialized;
		// if several match, the first one wins.
		folder = RecordStore.Load().UQoOU73SP
			.Where(record => record.WRFJp26OH == userName)
			.Select(record => record.gXbfm6JTj)
			.FirstOrDefault();
		if (folder != null)
			InitializeAppDataFolder(folder);
	}

	private static void InitializeAppDataFolder(string folder)
	{
		Configuration.SetAppDataFolder(folder);
		// The configuration folder is set before the logger is pointed at a file under it, at
		// Debug level.
		LoggerWorker.Init(Path.Combine(folder, TextTable.RrUsWfDeJ9(1130)), LogLevel.Debug);
	}

	public void SetAppDataFolder(string folder)
	{
		if(folder == null)
			throw new ArgumentNullException(TextTable.RrUsWfDeJ9(1148));
		try
		{
			WindowsIdentity caller = OperationContext.Current.ServiceSecurityContext.WindowsIdentity;
			// The folder (where the log and the engine's files are written) is kept inside the caller's
			// own profile folder, where the GUI's application data folder lies.
			string profile;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + caller.User.Value))
				profile = key?.GetValue("ProfileImagePath") as string;
			// Trimming and re-adding the backslash stops a sibling folder from passing: with a
			// profile of C:\Users\Al, the folder C:\Users\Alice\x fails against C:\Users\Al\, and
			// the profile folder itself also fails.
			if (profile == null || !Path.GetFullPath(folder).StartsWith(Path.GetFullPath(profile).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException("The application data folder is not inside the caller's profile folder.");
			// The folder is applied before the record is saved, so a failed save still leaves the
			// new folder in use.
			InitializeAppDataFolder(folder);
			string userName = caller.Name;
			RecordStore store = RecordStore.Load();
			var records = store.UQoOU73SP;
			var record = records.FirstOrDefault(item => item.WRFJp26OH == userName);
			if (record == null)
			{
				record = new SessionRecord { WRFJp26OH = userName };
				records.Add(record);
			}
			// The store is written only when the saved folder differs from the requested one.
			if (record.gXbfm6JTj != folder)
			{
				record.gXbfm6JTj = folder;
				RecordStore.FL9VBt06Q(store);
			}
		}
		catch(Exception x)
		{
			// Only the message is kept, so the original exception type does not reach the client.
			throw new FaultException(x.Message);
		}
	}

	public void SetTrafficMonitorParams(TrafficMonitorParams trafficMonitorParams)
	{
		try
		{
			Configuration.TrafficMonitorParams = trafficMonitorParams;
		}
		catch(Exception e)
		{
			throw ExceptionHelper.LogErrorAndRaiseFault(Log, TextTable.RrUsWfDeJ9(1160), e, true);
		}
	}

	public void SetAllowSleepWhenRasManActive(bool allow)
	{
		try
		{
			PowercfgHelper.AllowSleepWhenRasManActive(allow);
		}
		catch(Exception x)
		{
			throw ExceptionHelper.LogErrorAndRaiseFault(Log, TextTable.RrUsWfDeJ9(1210), x, true);
		}
	}

	public void SetServiceSettings(ServiceSettings settings)
	{
		if(settings == null)
			throw new ArgumentNullException(TextTable.RrUsWfDeJ9(712));
		try
		{
			Configuration.SetSettings(settings);
		}
		catch(Exception x)
		{
			throw ExceptionHelper.LogErrorAndRaiseFault(Log, TextTable.RrUsWfDeJ9(1272), x, true);
		}
	}

	public string GetMachineId()
	{
		try
		{
			// The value is computed from the caller's SID string, taken from the current operation
			// context.
			return MachineId.Generate(OperationContext.Current.ServiceSecurityContext.WindowsIdentity.User.Value);
		}
		catch(Exception e)
		{
			throw ExceptionHelper.LogErrorAndRaiseFault(Log, TextTable.RrUsWfDeJ9(1312), e, false);
		}
	}
}
