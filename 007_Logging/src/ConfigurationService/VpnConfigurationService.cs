/*
 * A per-session WCF service lets a signed-in Windows user configure the VPN service. It ties each
 * caller's account to an application data folder, saved in AppSettings, and sets up a per-user
 * ServiceContext and error log there. ApplyUserSettings rebuilds that setup from saved settings
 * when given a user token. SetAppDataFolder checks the folder against the caller's profile, sets
 * it up and saves it. The other operations write settings through the session's context or the
 * power configuration, turning failures into faults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading.Tasks;
using App.Settings.Storage;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Helpers;
using Calmedor.VpnLib.Settings;
using Lifecycle;
using Microsoft.Win32;
using ServiceContextCache;
using SettingsStorage;
using ComLibServiceSettings = Calmedor.ComLib.ServiceSettings;

namespace ConfigurationService
{
   /// <summary>
   /// PerSession gives each client session its own instance, but Multiple lets calls within one
   /// session run at once, so instance state is only read after construction.
   /// </summary>
   [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
   class VpnConfigurationService : DisposableService, IConfiguration
   {
      private const string LogFileName = "service.log";
      private const string LogPrefix = "Service";

      /// <summary>
      /// This is fetched under a null key rather than the caller's name, so the setters below act
      /// on that context whichever user calls.
      /// </summary>
      private readonly ServiceContext m_ServiceContext;

      public VpnConfigurationService()
         : base(nameof(VpnConfigurationService))
      {
         m_ServiceContext = ServiceContextRegistry.GetOrCreateContext(null, out _);
      }

      /// <summary>
      /// Restores a user's setup from saved settings; if the account has no saved folder, nothing
      /// is initialized. A zero token is rejected before a WindowsIdentity is built from it.
      /// </summary>
      public static void ApplyUserSettings(IntPtr hNewToken)
      {
         if (hNewToken == IntPtr.Zero)
            throw new ArgumentOutOfRangeException(nameof(hNewToken), "Invalid user token.");

         string userName;

         // The account name is read and the identity disposed at once; the name must equal,
         // case-sensitively, the User string saved by SetAppDataFolder.
         using (var identity = new WindowsIdentity(hNewToken))
         {
            userName = identity.Name;
         }

         AppSettings settings = AppSettings.Load();
         string appDataFolder = settings.Users
            .Where(x => x.User == userName)
            .Select(x => x.AppDataFolder)
            .FirstOrDefault();

         if (appDataFolder != null)
            InitializeUserContext(userName, appDataFolder);
      }

      private static void InitializeUserContext(string userName, string appDataFolder)
      {
         // The settings store and folder are set before RunOnInit is started, so the init sees
         // both.
         ServiceContext context = ServiceContextRegistry.GetOrCreateContext(userName, out _);
         // A service made for the caller may have made the context; it runs its init once its folder is first known.
         bool firstFolder = context.Configuration.AppDataFolder == null;

         context.Configuration.ConfigurationStore = new SettingsStore(userName);
         context.Configuration.SetAppDataFolder(appDataFolder);

         if (firstFolder)
            Task.Run(() => context.RunOnInit());

         // DefaultKey is static, so the user initialized most recently becomes the default logging
         // key for every caller.
         LoggerWorkers.DefaultKey = userName;
         LoggerWorkers.GetOrAdd(() =>
         {
            // Only errors are written, to service.log inside the user's folder.
            var worker = new LoggerWorker(Path.Combine(appDataFolder, LogFileName), LogPrefix, LogLevel.Error);
            worker.Start();
            return worker;
         });
      }

      public void SetAppDataFolder(string appDataFolder)
      {
         if (appDataFolder == null)
            throw new ArgumentNullException("appDataFolder");

         try
         {
            WindowsIdentity caller = OperationContext.Current.ServiceSecurityContext.WindowsIdentity;
            string user = caller.Name;

            // The folder (where the log and the engine's files are written) is kept inside the caller's
            // own profile folder, where the GUI's application data folder lies.
            string profile;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + caller.User.Value))
               profile = key?.GetValue("ProfileImagePath") as string;
            // GetFullPath resolves "..", so a folder like C:\Users\ann\..\bob is rejected. The
            // added backslash keeps C:\Users\anna\x from passing for profile C:\Users\ann. Case is
            // ignored, and a missing profile entry gives null and is rejected.
            if (profile == null || !Path.GetFullPath(appDataFolder).StartsWith(Path.GetFullPath(profile).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
               throw new UnauthorizedAccessException("The application data folder is not inside the caller's profile folder.");

            // The context is set up before saving, so a failed save still leaves this session's
            // user initialized.
            InitializeUserContext(user, appDataFolder);

            AppSettings settings = AppSettings.Load();
            List<UserAccessSettings> users = settings.Users;

            UserAccessSettings entry = users.FirstOrDefault(x => x.User == user);
            if (entry == null)
            {
               entry = new UserAccessSettings();
               entry.User = user;
               users.Add(entry);
            }

            // Saving only on change avoids rewriting settings when the same folder is sent again;
            // the comparison is case-sensitive.
            if (entry.AppDataFolder != appDataFolder)
            {
               entry.AppDataFolder = appDataFolder;
               AppSettings.Save(settings);
            }
         }
         catch (Exception x)
         {
            // Every failure, including the profile check, reaches the client as a fault carrying
            // only the message, without going through ExceptionHelper as the other operations do.
            throw new FaultException(x.Message);
         }
      }

      public void SetTrafficMonitorParams(TrafficMonitorParams trafficMonitorParams)
      {
         try
         {
            m_ServiceContext.Configuration.TrafficMonitorParams = trafficMonitorParams;
         }
         catch (Exception ex)
         {
            throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), MethodBase.GetCurrentMethod().Name, ex, true);
         }
      }

      public void SetAllowSleepWhenRasManActive(bool allow)
      {
         try
         {
            PowercfgHelper.AllowSleepWhenRasManActive(allow);
         }
         catch (Exception ex)
         {
            throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), MethodBase.GetCurrentMethod().Name, ex, true);
         }
      }

      public void SetServiceSettings(ComLibServiceSettings settings)
      {
         if (settings == null)
            throw new ArgumentNullException(nameof(settings));
         try
         {
            m_ServiceContext.Configuration.SetSettings(settings);
         }
         catch (Exception ex)
         {
            throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), MethodBase.GetCurrentMethod().Name, ex, true);
         }
      }

      public string GetMachineId()
      {
         string uniqueUserIdHash = null;
         try
         {
            var user = OperationContext.Current.ServiceSecurityContext.WindowsIdentity;
            string uniqueUserId = user.User.Value;
            // The input is the caller's SID string, so the same account always passes the same
            // value to MachineId.Generate.
            uniqueUserIdHash = MachineId.Generate(uniqueUserId);
         }
         catch (Exception ex)
         {
            throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), MethodBase.GetCurrentMethod().Name, ex, false);
         }
         return uniqueUserIdHash;
      }
   }
}
