/*
 * Manages one Windows service, named in global configuration, and a helper executable whose path
 * is fixed once per process as a configured file name beside the executing assembly. Callers can
 * check that the service's registered image path points at that helper, wait for a status, or
 * start the service. Starting moves through waiting, then Start, then launching the helper with a
 * configured argument and verb. Each method fetches its own ServiceController and disposes it
 * before returning, so no controller outlives a call.
 */
using Calmedor.Common;
using ResourceApi;
using StartupApi;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ServiceGuard
{
   class ServiceGuardService : rjBUAoba1GdX36yrRvX.ServiceGuardBase
	{
		private readonly string serviceName;

		public string Name
		{
			get
			{
				return serviceName;
			}
		}

		/// <summary>
		/// Returns false if the service is not installed or reports no image path; otherwise
		/// compares that path with helperPath, ignoring case.
		/// </summary>
		public bool VerifyServiceImagePath()
		{
			if (!serviceName.IsServiceInstalled())
			{
				return false;
			}
			ServiceController service = GetService();
			try
			{
				string imagePath = ((String)service.GetImagePath());
				if (imagePath == null)
				{
					return false;
				}
				// A registered image path is often wrapped in quotes, which would never equal
				// helperPath; trimming them and taking FileInfo.FullName gives an absolute path
				// that can be compared.
				imagePath = imagePath.Trim('"');
				FileInfo imageFile = new FileInfo(imagePath);
				return String.Equals(imageFile.FullName, helperPath, StringComparison.OrdinalIgnoreCase);
			}
			finally
			{
				if (service != null) { service.Dispose(); }
			}
		}

		public ServiceController GetService()
		{
			return serviceName.GetService();
		}

		public void WaitForServiceStatus(ServiceControllerStatus status)
		{
			ServiceController service = GetService();
			if (service == null) { return; }
			try
			{
				// Blocks with no timeout until the status is reached; any exception is swallowed,
				// so the caller only sees the method return.
				service.WaitForStatus(status);
				return;
			}
			catch (Exception) { return; }
			finally
			{
				if (service != null) { service.Dispose(); }
			}
		}

		/// <summary>
		/// Steps run in this order: already running returns true; an optional wait for a start
		/// already under way; Start plus a wait; a recheck; then the helper, with a final wait. The
		/// timeouts passed add up to 60000 ms with the defaults.
		/// </summary>
		public bool StartService(bool runHelperOnFailure = true, bool waitBeforeStart = true)
		{
			ServiceController service = GetService();
			try
			{
				if (service == null)
				{
					return false;
				}

				if (service.IsRunning())
				{
					return true;
				}

				if (waitBeforeStart && service.WaitForRunning(10000))
				{
					return true;
				}

				try
				{
					service.Start();
					if (service.WaitForRunning(10000))
					{
						return true;
					}
				}
				catch (Exception)
				{
				}

				// Failures from Start are ignored, so the state is checked again in case the
				// service came up anyway.
				if (service.IsRunning())
				{
					return true;
				}

				if (!runHelperOnFailure)
				{
					return false;
				}

				try
				{
					System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(helperPath, StringResources.voEoRKAYfy(19742));
					startInfo.Verb = StringResources.voEoRKAYfy(13114);

					// Verb only takes effect when UseShellExecute is true.
					startInfo.UseShellExecute = true;
					startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

					System.Diagnostics.Process.Start(startInfo).WaitForExit(30000);
				}
				catch (Exception)
				{
					// ignore
				}

				return service.WaitForRunning(10000);
			}
			finally
			{
				if (service != null)
				{
					service.Dispose();
				}
			}
		}

		/// <summary>
		/// Launches the helper as the start fallback does, but with a different argument and no
		/// service check; it waits at most 30 seconds and ignores failures.
		/// </summary>
		public void RunHelperProcess()
		{
			try
			{
				System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(helperPath, StringResources.voEoRKAYfy(19758)){ Verb = StringResources.voEoRKAYfy(13114) };
				
				startInfo.UseShellExecute = true;
				startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				
				System.Diagnostics.Process.Start(startInfo).WaitForExit(30000);
			}
			catch (Exception)
			{
				// ignore
			}
		}

		public ServiceGuardService()
		{
			// Both constructors call these two initializers before reading configuration.
			StringResources.vigoFS9mk1();
			StartupHelper.cSFM0UbzyPwN1();
			serviceName = (string)Configuration.GlobalConfig.Get(StringResources.voEoRKAYfy(19780));
		}

		private static readonly string helperPath;

		/// <summary>
		/// Resolves helperPath once, relative to the executing assembly's folder, so every instance
		/// checks and launches the same file.
		/// </summary>
		static ServiceGuardService()
		{
			StringResources.vigoFS9mk1();
			StartupHelper.cSFM0UbzyPwN1();
			helperPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), (string)Configuration.GlobalConfig.Get(StringResources.voEoRKAYfy(19808)));
		}
	}
}
