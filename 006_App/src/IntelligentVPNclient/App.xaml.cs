/*
 * Verifies at type load that a fixed set of files sits beside the executable, exiting with a
 * dialog on the first one missing, then installs the logger factory and the shared application
 * context. Startup applies an optional command-line delay and runs initialization on the thread
 * pool. A background loop pings the service connection. When the ping fails, it asks the user on
 * the UI thread to restart the service, or writes a dependency report to a timestamped file and
 * shuts down. Dispatcher, domain and unobserved task exceptions all funnel into one handler that
 * reports to Sentry, logs with a file fallback and may exit.
 */
using Calmedor.Common;
using Calmedor.Common.GUI;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.Common.Sentry;
using Calmedor.Localization;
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

namespace IntelligentVPNclient
{
	public partial class App : Application
	{
		/// <summary>
		/// Created once in the static constructor. Supplies the service manager, the config path
		/// and shutdown for every method below.
		/// </summary>
		private static readonly AppContext appContext;

		private readonly ILogger logger;

		private readonly ConnectionHolder connection;

		private readonly object settingsStore;

		private Window mainWindow;

		/// <summary>
		/// Runs before any App instance exists, so a missing file stops the process before the
		/// logger factory or context are set up. The check is skipped in the designer.
		/// </summary>
		static App()
		{
			if (!DesignModeDetector.IsDesignMode)
			{
				App.CheckRequiredFiles();
			}
			LoggerFactory.Creator = new Func<string, ILogger>((string name) => new Logger(name));
			App.appContext = new ClientAppContext();
		}

		/// <summary>
		/// Hands out the single shared context.
		/// </summary>
		internal static AppContext GetServiceHost()
		{
			return App.appContext;
		}

		private static string GetResourceString(int id)
		{
			return ResourceHost.ResourceStrings.GetString(id);
		}

		private static void CheckRequiredFiles()
		{
			string[] requiredFiles = new string[]
			{
				App.GetResourceString(222),
				App.GetResourceString(246),
				App.GetResourceString(278),
				App.GetResourceString(320),
				App.GetResourceString(356),
				App.GetResourceString(434),
				App.GetResourceString(458),
				App.GetResourceString(490),
				App.GetResourceString(514),
				App.GetResourceString(538),
				App.GetResourceString(576),
				App.GetResourceString(668),
				App.GetResourceString(764),
				Configuration.GlobalConfig.Get(App.GetResourceString(856)),
				App.GetResourceString(882),
				App.GetResourceString(910),
				App.GetResourceString(932),
				App.GetResourceString(978)
			};
			// Resolved from the executing assembly's location, not the working directory.
			string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// Only the first missing file is reported, because ShowFatalError exits the process
			// after its dialog closes.
			foreach (string file in requiredFiles)
			{
				if (!File.Exists(Path.Combine(directory, file)))
				{
					App.ShowFatalError(App.GetResourceString(1030) + file + App.GetResourceString(1148));
				}
			}
		}

		private static void ShowFatalError(string message)
		{
			MessageDialog.Show(null, message, App.GetResourceString(1176), MessageBoxButton.OK, MessageBoxImage.Hand);
			// Exit code -1 follows the modal dialog.
			Environment.Exit(-1);
		}

		private static void LoadFonts()
		{
			try
			{
				// The URI is a resource prefix plus the absolute path beside the executable.
				// First() throws when no family is found, and that, like any other failure here,
				// ends the process through the catch.
				ICollection<FontFamily> fontFamilies = Fonts.GetFontFamilies(new Uri(App.GetResourceString(1190) + Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, App.GetResourceString(1210))));
				ResourceDictionary fontResources = new ResourceDictionary();
				fontResources.Add(App.GetResourceString(1270), fontFamilies.First());
				Application.Current.Resources.MergedDictionaries.Add(fontResources);
			}
			catch
			{
				App.ShowFatalError(App.GetResourceString(1296));
			}
		}

		private void OnApplicationStartup(object sender, StartupEventArgs e)
		{
			// Closing windows no longer ends the app. Shutdown comes from the context's Shutdown
			// or from Environment.Exit.
			Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

			// The flag's next argument is a delay in milliseconds. For example, args {flag,
			// "3000"} block the UI thread for 3 s before initialization. A missing or non-numeric
			// value throws and is swallowed, so no delay occurs.
			int index = Array.IndexOf<string>(e.Args, App.GetResourceString(1402));
			if (index >= 0)
			{
				try
				{
					Thread.Sleep(int.Parse(e.Args[index + 1], CultureInfo.InvariantCulture));
				}
				catch (Exception) { }
			}

			// Initialization runs off the UI thread, with the startup args captured.
			Action action = () => this.InitializeApplication(e);
			Task.Run(action);
		}

		private void ReportServiceStartFailure()
		{
			// The user sees the dialog first. The diagnostic report is built afterwards.
			MessageDialog.ShowLocalized(ResourceNames.ERROR_Could_Not_Start_Service_Text, ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
			string report;
			using (ServiceController controller = App.appContext.GetServiceManager().GetServiceController())
			{
				if (controller == null)
				{
					report = App.GetResourceString(2436) + App.appContext.GetServiceManager().Name + App.GetResourceString(2546);
				}
				else
				{
					List<ServiceController> stoppedServices;
					try
					{
						// Enumerating dependencies can throw. In that case the failure is treated
						// as no stopped dependencies.
						stoppedServices = controller.ServicesDependedOn.Where((ServiceController service) => !service.IsRunning()).ToList();
					}
					catch (Exception)
					{
						stoppedServices = new List<ServiceController>();
					}
					if (!stoppedServices.Any())
					{
						report = App.GetResourceString(2436) + App.appContext.GetServiceManager().Name + App.GetResourceString(2780);
					}
					else
					{
						StringBuilder builder = new StringBuilder(App.GetResourceString(2578));
						for (int i = 0; i < stoppedServices.Count; i++)
						{
							ServiceController service = stoppedServices[i];
							try
							{
								// ServiceName can throw InvalidOperationException. The fallback
								// then reads two non-public fields by reflection and takes the
								// first non-blank one, else the exception message.
								builder.Append(service.ServiceName);
							}
							catch (InvalidOperationException ex)
							{
								bool appended = false;
								string[] fieldNames = new string[]
								{
									App.GetResourceString(2736),
									App.GetResourceString(2760)
								};
								foreach (string fieldName in fieldNames)
								{
									FieldInfo field = service.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
									if (field == null)
									{
										continue;
									}
									string value = Convert.ToString(field.GetValue(service));
									if (string.IsNullOrWhiteSpace(value))
									{
										continue;
									}
									builder.Append(value);
									appended = true;
									break;
								}
								if (!appended)
								{
									builder.Append(ex.Message);
								}
							}
							// The separator goes between entries, never after the last.
							if (i < stoppedServices.Count - 1)
							{
								builder.Append(App.GetResourceString(2772));
							}
						}
						report = builder.ToString();
					}
				}
			}
			report = App.GetResourceString(2824) + report + Environment.NewLine;
			Try.Catch(new Action(() => App.SaveErrorLog(report)));
			App.appContext.Shutdown();
		}

		private static void SaveErrorLog(string text)
		{
			string logFolder = Path.Combine(App.appContext.GetConfigPath(), App.GetResourceString(2844));
			DirectoryInfo directory = new DirectoryInfo(logFolder);
			if (!directory.Exists)
			{
				directory.Create();
			}
			// A count of 100-ns ticks in UTC, used in the file name so successive reports get
			// distinct files.
			long timestamp = DateTime.Now.ToFileTimeUtc();
			File.WriteAllText(Path.Combine(logFolder, string.Format(App.GetResourceString(2856), timestamp)), text);
		}

		private bool TryStartService()
		{
			// Any answer but Yes shuts down and returns false, which ends the monitor loop.
			if (MessageDialog.ShowLocalizedDialog(null, ResourceNames.ERROR_Service_Not_Started_Text, ResourceNames.Common_Error, MessageBoxButton.YesNo, MessageBoxImage.Hand, true, null, null) != MessageBoxResult.Yes)
			{
				App.appContext.Shutdown();
				return false;
			}
			if (App.appContext.GetServiceManager().StartService(true, false))
			{
				// Gives the service a second before reconnecting. A failed start or connect falls
				// through to the failure report.
				Thread.Sleep(1000);
				try
				{
					this.connection.Connect();
					return true;
				}
				catch
				{
				}
			}
			this.ReportServiceStartFailure();
			return false;
		}

		private void StartServiceMonitor()
		{
			Action action = new Action(this.MonitorService);
			Task.Run(action);
		}

		private void HandleException(Exception exception, string message, bool showErrorPage, bool exitProcess)
		{
			// A ServiceFaultException can opt out of Sentry. Every other exception is sent.
			bool sendToSentry = true;
			ServiceFaultException ex = exception as ServiceFaultException;
			if (ex != null)
			{
				sendToSentry = ex.LogToSentry;
			}
			SentryMessage sentryMessage = null;
			if (sendToSentry)
			{
				sentryMessage = new SentryMessage
				{
					Exception = exception,
					Message = message,
					Level = Calmedor.ComLib.LogLevel.Error
				};
				SentryLogger.Me.EnqueueSentryMessage(sentryMessage);
			}
			// Polls every 50 ms until the Sentry queue drains, with no timeout, so a queued event
			// is flushed before a possible exit. It waits even when nothing was enqueued here.
			while (!SentryLogger.Me.IsEmpty)
			{
				Thread.Sleep(50);
			}

			bool logged = false;
			try
			{
				this.logger.Error(message, exception);
				logged = true;
			}
			catch (Exception) { }

			// The file is written only when the logger itself threw.
			if (!logged)
			{
				Try.Catch(new Action(() =>
				{
					string text;
					if (string.IsNullOrEmpty(message))
					{
						text = exception.ToString();
					}
					else
					{
						text = message + App.GetResourceString(11410) + exception?.ToString();
					}
					App.SaveErrorLog(text);
				}));
			}

			// The support page receives the Sentry event id, or null when nothing was sent.
			if (showErrorPage && this.mainWindow != null)
			{
				UiDispatcher.Current.Invoke(new Action(() =>
				{
					try
					{
						IConnectionViewModel viewModel = (IConnectionViewModel)this.mainWindow.DataContext;
						viewModel.ShowFailureContactSupportPage(sentryMessage?.EventId);
					}
					catch (Exception)
					{
					}
				}));
			}
			if (exitProcess)
			{
				System.Environment.Exit(-1);
			}
		}

		private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// UI-thread exceptions show the page and always exit.
			this.HandleException(e.Exception, App.GetResourceString(2940), true, true);
		}

		private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Exits only when the runtime reports the exception as terminating.
			this.HandleException((Exception)e.ExceptionObject, App.GetResourceString(2996), true, e.IsTerminating);
		}

		private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			// Unwrapped to the base exception. It is logged only, with no page and no exit.
			this.HandleException(e.Exception.GetBaseException(), App.GetResourceString(3032), false, false);
		}

		private void MonitorService()
		{
			while (true)
			{
				// Every 2 s. On a failed ping, it waits for the service to reach Stopped, then
				// blocks on the UI thread's restart prompt. The loop ends only when
				// TryStartService returns false.
				if (!this.connection.Log.Ping())
				{
					App.appContext.GetServiceManager().WaitForStatus(ServiceControllerStatus.Stopped);
					if (!UiDispatcher.Current.Invoke<bool>(new Func<bool>(this.TryStartService)))
					{
						return;
					}
				}
				Thread.Sleep(2000);
			}
		}
	}
}
