/*
 * Starts the WPF client and keeps it tied to its Windows service. The static constructor checks
 * that required files sit beside the executable and sets up fallback logging before the shared
 * client host is built. OnAppLoaded hands off to InitApp on a pool thread; InitApp loads fonts and
 * language on the UI thread, makes sure the service answers (offering a restart if not), starts
 * MonitorService and then creates the main window. Every unhandled-exception hook funnels into
 * HandleException, which reports to Sentry, logs or writes a status file, and may exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Calmedor.Common;
using Calmedor.Common.GUI;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.Common.Sentry;
using Calmedor.ComLib;
using Calmedor.Localization;
using App.Bootstrap;
using App.Logging;
using App.Navigation.Context;
using App.Shell;
using App.UiDispatch;
using FallbackLogging;
using ResourceLoader;
using ClientServices;

namespace StartupBootstrap
{
	public partial class StartupApplication : Application
	{
		/// <summary>
		/// Created once in the static constructor and shared by every instance and static helper
		/// here.
		/// </summary>
		private static readonly IClientServices ourMain;
		private readonly Calmedor.Common.Logging.ILogger myLog;
		private readonly ILogService myLogService;
		/// <summary>
		/// Taken only around creating and publishing the main window in InitApp.
		/// </summary>
		private readonly object myLockObject;
		/// <summary>
		/// Stays null until InitApp builds the window, so HandleException cannot show the support
		/// page before then.
		/// </summary>
		private object myMainWindow;

		static StartupApplication()
		{
			// The file check is skipped when AssemblyBootstrap reports ready or when running in a
			// designer.
			if (!AssemblyBootstrap.IsReady() && !DesignModeDetector.IsDesignMode)
			{
				CheckRequiredFiles();
			}

			// Set before ClientApp is constructed, so later LoggerFactory.Get calls go through
			// this creator.
			LoggerFactory.Creator = name => new FallbackSentryLogger(name);
			ourMain = new ClientApp();
		}

		public StartupApplication()
		{
			myLockObject = new object();
			myLog = LoggerFactory.Get(nameof(StartupApplication));
			myLogService = ourMain.ServiceInterface;
			DispatcherUnhandledException += OnDispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
			TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
		}

		/// <summary>
		/// Called by the single-instance host before Run: loads the XAML, which hooks the Startup
		/// handler OnAppLoaded.
		/// </summary>
		public void Prestart()
		{
			InitializeComponent();
		}

		internal static IClientServices GetAppHost()
		{
			return ourMain;
		}

		private static void CheckRequiredFiles()
		{
			var fileNames = new[] {
				StringResources.GetString(222), StringResources.GetString(246), StringResources.GetString(278),
				StringResources.GetString(320), StringResources.GetString(356), StringResources.GetString(434),
				StringResources.GetString(458), StringResources.GetString(490), StringResources.GetString(514),
				StringResources.GetString(538), StringResources.GetString(576), StringResources.GetString(668),
				StringResources.GetString(764), Configuration.GlobalConfig.Get(StringResources.GetString(856)),
				StringResources.GetString(882), StringResources.GetString(910), StringResources.GetString(932),
				StringResources.GetString(978)
			};

			var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			foreach (var fileName in fileNames)
			{
				if (!File.Exists(Path.Combine(directory, fileName)))
				{
					// ShowFatalError exits the process, so only the first missing file is ever
					// reported.
					ShowFatalError(StringResources.GetString(1030) + fileName + StringResources.GetString(1148));
				}
			}
		}

		private static void ShowFatalError(string message)
		{
			MessageDialog.Show(null, message, StringResources.GetString(1176), MessageBoxButton.OK, MessageBoxImage.Error);
			Environment.Exit(-1);
		}

		private static void LoadFonts()
		{
			try
			{
				var fonts = Fonts.GetFontFamilies(new Uri(StringResources.GetString(1190) +
					Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, StringResources.GetString(1210))));
				var dict = new ResourceDictionary { { "RobotoFontFamily", fonts.First() } };
				Current.Resources.MergedDictionaries.Add(dict);
			}
			catch
			{
				ShowFatalError("Could not load Roboto fonts – should not happen.");
			}
		}

		private void OnAppLoaded(object o, StartupEventArgs startupEventArgs)
		{
			// Default shutdown behaviour to explicit
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			// An argument pair such as "-unlock 500" delays startup by 500 ms on the UI thread; a
			// missing or non-numeric value throws and is ignored.
			var index = Array.IndexOf(startupEventArgs.Args, "-unlock");
			if (index >= 0)
			{
				try
				{
					Thread.Sleep(int.Parse(startupEventArgs.Args[index + 1], CultureInfo.InvariantCulture));
				}
				catch (Exception) { }
			}

			// Running InitApp off the UI thread lets this handler return so the dispatcher keeps
			// pumping; InitApp marshals UI work back through DispatcherProvider.
			Task.Run(() => InitApp(startupEventArgs)); //init async
		}

		/// <summary>
		/// Runs on a pool thread: fonts and language on the UI thread, then the Windows service
		/// (started on request), the four service channels and the service monitor, and last the
		/// main window, which decides itself whether it shows, and the update check.
		/// </summary>
		private void InitApp(StartupEventArgs startupEventArgs)
		{
			try
			{
				// Fonts and the language must be in place on the UI thread before the window is
				// built below.
				DispatcherProvider.Current.Invoke(() =>
				{
					LoadFonts();
					ourMain.GetLocalization().SetLanguage(ourMain.AppSettings.Settings.LanguageCodeTwoLetter ?? "en-US");
				});

				if (!ourMain.GetWindowsService().IsServiceRunning())
				{
					// The status is marked stopped before the restart prompt; if the user declines
					// or the restart fails, InitApp returns with no window and no monitor.
					ourMain.GetWindowsService().SetServiceStatus(ServiceControllerStatus.Stopped);
					if (!DispatcherProvider.Current.Invoke<bool>(TryRestartService))
					{
						return;
					}
				}
				else
				{
					try
					{
						// When the service reports running, flushing logs serves as a probe that
						// it actually answers; a failure leads to the same restart prompt.
						myLogService.FlushLogs();
					}
					catch (Exception ex)
					{
						myLog.Error(nameof(InitApp), ex);
						if (!DispatcherProvider.Current.Invoke<bool>(TryRestartService))
						{
							return;
						}
					}
				}

				StartServiceMonitor();

				DispatcherProvider.Current.Invoke(() =>
				{
					lock (myLockObject)
					{
						var window = new Shell.MainWindow2(ourMain);
						myMainWindow = window;
						MainWindow = window;
						window.ApplyStartupVisibility();
					}
					// The start-up update check, once the window listens for an offer; it says
					// nothing when there is no update.
					_ = ourMain.Updater.CheckForUpdatesAsync(false);
				});
			}
			catch (Exception ex)
			{
				// Startup failures terminate the process; the support page appears only if the
				// window was already created.
				HandleException(ex, nameof(InitApp), true, true);
			}
		}

		private void ReportServiceStartFailure()
		{
			string statusText;

			MessageDialog.Show(ResourceNames.ERROR_Could_Not_Start_Service_Text, ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Error);

			ServiceController service = ourMain.GetWindowsService().GetController();
			try
			{
				if (service == null)
				{
					statusText = string.Concat(StringResources.GetString(2436), ourMain.GetWindowsService().Name, StringResources.GetString(2546));
				}
				else
				{
					List<ServiceController> stoppedServices;
					try
					{
						// If the dependency list cannot be read, the empty list sends the code to
						// the generic message in the else branch.
						stoppedServices = service.ServicesDependedOn.Where(dependency => !dependency.IsRunning()).ToList();
					}
					catch (Exception)
					{
						stoppedServices = new List<ServiceController>();
					}

					if (stoppedServices.Any())
					{
						var builder = new StringBuilder(StringResources.GetString(2578));
						for (var i = 0; i < stoppedServices.Count; i++)
						{
							var dependency = stoppedServices[i];
							try
							{
								builder.Append(dependency.ServiceName);
							}
							catch (InvalidOperationException ex)
							{
								// the service name could not be queried, fall back to the controller's private fields
								var found = false;
								// The two field names are tried in order and the first non-blank
								// value wins; if neither gives a value, the exception message is
								// appended instead.
								foreach (var fieldName in new[] { StringResources.GetString(2736), StringResources.GetString(2760) })
								{
									var field = dependency.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
									if (field == null)
									{
										continue;
									}

									var value = Convert.ToString(field.GetValue(dependency));
									if (string.IsNullOrWhiteSpace(value))
									{
										continue;
									}

									builder.Append(value);
									found = true;
									break;
								}

								if (!found)
								{
									builder.Append(ex.Message);
								}
							}

							// Separators go only between names: with three stopped services one is
							// appended after index 0 and after index 1, none after index 2.
							if (i < stoppedServices.Count - 1)
							{
								builder.Append(StringResources.GetString(2772));
							}
						}

						statusText = builder.ToString();
					}
					else
					{
						statusText = StringResources.GetString(2436) + ourMain.GetWindowsService().Name + StringResources.GetString(2780);
					}
				}
			}
			finally
			{
				// The controller is disposed whichever branch built the text.
				service?.Dispose();
			}

			statusText = StringResources.GetString(2824) + statusText + Environment.NewLine;
			Try.Catch(() => WriteStatusFile(statusText));

			ourMain.RefreshState();
		}

		private static void WriteStatusFile(string text)
		{
			var folder = Path.Combine(ourMain.GetAppDataFolder(), StringResources.GetString(2844));
			var directory = new DirectoryInfo(folder);
			if (!directory.Exists)
			{
				directory.Create();
			}

			// ToFileTimeUtc counts 100-ns ticks since 1601, so each call gets its own file name
			// unless two calls fall on the same tick.
			var timestamp = DateTime.Now.ToFileTimeUtc();
			File.WriteAllText(Path.Combine(folder, string.Format(StringResources.GetString(2856), timestamp)), text);
		}

		private bool TryRestartService()
		{
			// Runs on the UI thread via Invoke, so the prompt, the start call and the one-second
			// wait below all block the dispatcher.
			if (MessageDialog.ShowCustom(null, ResourceNames.ERROR_Service_Not_Started_Text, ResourceNames.Common_Error,
				MessageBoxButton.YesNo, MessageBoxImage.Error, true, null, null) != MessageBoxResult.Yes)
			{
				ourMain.RefreshState();
				return false;
			}

			if (!ourMain.GetWindowsService().StartService(true, false))
			{
				ReportServiceStartFailure();
				return false;
			}

			Thread.Sleep(1000);

			try
			{
				// The flush checks that the freshly started service answers; success is what lets
				// callers go on.
				myLogService.FlushLogs();
				return true;
			}
			catch
			{
				ReportServiceStartFailure();
				return false;
			}
		}

		private void StartServiceMonitor()
		{
			Task.Run(() => MonitorService());
		}

		private void HandleException(Exception exception, string context = null, bool showSupport = false, bool terminate = false)
		{
			var logToSentry = true;

			var faultException = exception as ServiceFaultException;
			if(faultException != null)
			{
				// A ServiceFaultException can opt out of Sentry; sentryMessage then stays null and
				// the support page gets a null event id.
				logToSentry = faultException.LogToSentry;
			}

			SentryMessage sentryMessage = null;
			if (logToSentry)
			{
				sentryMessage = new SentryMessage {
					Exception = exception,
					Message = context,
					Level = LogLevel.Error
				};
				SentryLogger.Me.EnqueueSentryMessage(sentryMessage);
			}

			// Polls every 50 ms until the Sentry queue drains, so a queued report is sent before a
			// possible exit below; it waits even when nothing was queued here.
			while (!SentryLogger.Me.IsEmpty)
			{
				Thread.Sleep(50);
			}

			var logged = false;
			try
			{
				myLog.Error(context, exception);
				logged = true;
			}
			catch (Exception) { }

			if (!logged)
			{
				// The status file is the fallback only when the regular logger threw.
				Try.Catch(() => WriteStatusFile(string.IsNullOrEmpty(context)
					? exception.ToString()
					: context + StringResources.GetString(11368) + exception?.ToString()));
			}

			if (showSupport && myMainWindow != null)
			{
				DispatcherProvider.Current.Invoke(() =>
				{
					try
					{
						var navigation = (INavigationService)((FrameworkElement)myMainWindow).DataContext;
						navigation.ShowFailureContactSupportPage(sentryMessage?.EventId);
					}
					catch (Exception) { }
				});
			}

			if (terminate)
			{
				Environment.Exit(-1);
			}
		}

		private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			HandleException(e.Exception, StringResources.GetString(2940), true, true);
		}

		private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// The process is ended here only when the runtime already reports that it is
			// terminating.
			HandleException((Exception)e.ExceptionObject, StringResources.GetString(2996), true, e.IsTerminating);
		}

		private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			// Unobserved task faults are reported with their base exception, with no support page
			// and no exit.
			HandleException(e.Exception.GetBaseException(), StringResources.GetString(3032), false, false);
		}

		private void MonitorService()
		{
			while (true)
			{
				// Pings every two seconds; on failure the user is asked to restart, and declining
				// or a failed restart ends monitoring for good.
				if (!myLogService.Log.Ping())
				{
					ourMain.GetWindowsService().SetServiceStatus(ServiceControllerStatus.Stopped);

					if (!DispatcherProvider.Current.Invoke<bool>(TryRestartService))
					{
						return;
					}
				}

				Thread.Sleep(2000);
			}
		}
	}
}
