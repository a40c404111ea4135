/*
 * Runs the WPF shell's process-level plumbing: it checks for install files, starts up, watches the
 * background service and handles any exception that nothing else caught. The static constructor
 * checks that required files exist, then creates the shared host. Every instance field reads from
 * that host, so the host must exist before any instance is built. Startup work runs on the thread
 * pool. A monitor loop pings the service every two seconds and, when the ping fails, asks the user
 * on the UI thread whether to restart it. Exceptions from the dispatcher, the AppDomain and
 * unobserved tasks all go through HandleException, which sends them to Sentry, logs them and may
 * show a support page or exit.
 */
using Calmedor.Common;
using Calmedor.Common.Sentry;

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
using Logging;
using AppHost = ServiceApi.AppHost;
using FileLogger = LoggingApi.FileLogger;
using StringResources = ResourceApi.StringResources;

namespace App.Shell
{
    public partial class ShellApplication : Application
    {
        /// <summary>
        /// Set once in the static constructor and handed out by GetHost; all instance fields and
        /// methods reach the service, data directory and settings through it.
        /// </summary>
        private static readonly AppHost host;
        /// <summary>
        /// Fallback log target, used when the FileLogger or the primary report file can't be
        /// written. The language runs the static constructor before these initializers, so GetHost
        /// is already set here.
        /// </summary>
        private readonly string logFilePath = Path.Combine(ShellApplication.GetHost().GetDataDirectory(), StringResources.Get(212));
        private readonly FileLogger logger = new FileLogger(StringResources.Get(234));
        /// <summary>
        /// Held as object and cast to ILogSession at each use in MonitorService and
        /// PromptRestartService.
        /// </summary>
        private readonly object serviceInterface = ShellApplication.GetHost().ServiceInterface;
        private readonly object clientId = ShellApplication.GetHost().GetClientId();
        private readonly object appSettings = ShellApplication.GetHost().AppSettings;
        /// <summary>
        /// Only read by HandleException; while it is null, no support page is shown.
        /// </summary>
        private object mainWindow;

        static ShellApplication()
        {
            // The file check is skipped when DebugGuard is active or in the designer, but the host
            // is still created in every case.
            if (!DebugGuard.IsActive() && !Calmedor.Common.GUI.DesignModeDetector.IsDesignMode)
            {
                ShellApplication.CheckRequiredFiles();
            }

            // Runs after the check, so if a file is missing the process exits before any host
            // exists.
            ShellApplication.host = new AppHostFactory();
        }

        internal static AppHost GetHost()
        {
            return ShellApplication.host;
        }

        public ShellApplication()
        {
            // All three handlers pass to HandleException; only the flags for the support page and
            // for exiting differ.
            this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(this.OnDispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.OnDomainUnhandledException);
            TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(this.OnUnobservedTaskException);
        }

        private static void CheckRequiredFiles()
        {
            string installationDefaultPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Names are resolved against the executing assembly's directory; one entry comes from
            // GlobalConfig rather than a string resource.
            string[] strArrays = new string[]{ StringResources.Get(244), StringResources.Get(268), StringResources.Get(300), StringResources.Get(342), StringResources.Get(378), StringResources.Get(456), StringResources.Get(480), StringResources.Get(512), StringResources.Get(536), StringResources.Get(560), Configuration.GlobalConfig.Get(StringResources.Get(598)), StringResources.Get(624), StringResources.Get(652), StringResources.Get(674) };
            int num = 0;
            // The first missing file shows an error box and ends the process with code -1; files
            // after it are not checked.
            while (num < strArrays.Length)
            {
                string str = strArrays[num];
                if (!File.Exists(Path.Combine(installationDefaultPath, str)))
                {
                    MessageBoxHelper.Show(null, StringResources.Get(720), StringResources.Get(834), MessageBoxButton.OK, MessageBoxImage.Hand);
                    Environment.Exit(-1);
                    break;
                }
                else
                {
                    num++;
                }
            }
        }

        internal void LoadFonts()
        {
            // Builds a URI from a resource prefix and a folder next to the assembly, then
            // enumerates the font families found there. First() throws if none are found.
            ICollection<FontFamily> fontFamilies = Fonts.GetFontFamilies(new Uri(string.Concat(StringResources.Get(848), Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, StringResources.Get(868)))));
            ResourceDictionary fontDictionary = new ResourceDictionary();
            fontDictionary.Add(StringResources.Get(928), fontFamilies.First());
            // Merging into the application resources makes the font key resolvable from any
            // window.
            Application.Current.Resources.MergedDictionaries.Add(fontDictionary);
        }

        private void OnApplicationStartup(object sender, StartupEventArgs e)
        {
            // With explicit shutdown, closing windows doesn't end the app; it ends through the
            // host's Shutdown or Environment.Exit.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The value after this argument is a delay in milliseconds. For example, args [flag,
            // "1500"] sleep the UI thread 1.5 s before startup. A missing or non-numeric value
            // throws inside the try and is ignored, so startup goes on with no delay.
            int delayIndex = Array.IndexOf(e.Args, StringResources.Get(954));
            if (delayIndex >= 0)
            {
                try
                {
                    Thread.Sleep(int.Parse(e.Args[delayIndex + 1], CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                }
            }

            // RunStartup runs on the thread pool, so this handler returns and the dispatcher keeps
            // pumping.
            Task.Run(() => this.RunStartup(e));
        }

        /// <summary>
        /// Shows the localized error, builds a one-line report on why the service may have failed,
        /// appends it to a file and always shuts the host down.
        /// </summary>
        private void ReportServiceStartFailure()
        {
            string report;
            MessageBoxHelper.ShowLocalized(Calmedor.Localization.ResourceNames.ERROR_Could_Not_Start_Service_Text, Calmedor.Localization.ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            // The guard's controller is cast to ServiceController and disposed when the report is
            // built.
            using (ServiceController serviceController = (ServiceController)ShellApplication.GetHost().GetServiceGuard().GetController())
            {
                // With no controller, the report is just the service name between a prefix and a
                // suffix.
                if (serviceController == null)
                {
                    report = string.Concat(StringResources.Get(2046), ShellApplication.GetHost().GetServiceGuard().Name, StringResources.Get(2156));
                }
                else
                {
                    List<ServiceController> stoppedDependencies;
                    try
                    {
                        // Collects the dependencies that aren't running. If enumerating them
                        // throws, the list is treated as empty and the no-dependency message is
                        // used.
                        stoppedDependencies = serviceController.ServicesDependedOn.Where(service => !service.IsRunning()).ToList();
                    }
                    catch (Exception)
                    {
                        stoppedDependencies = new List<ServiceController>();
                    }

                    if (!stoppedDependencies.Any())
                    {
                        report = string.Concat(StringResources.Get(2046), ShellApplication.GetHost().GetServiceGuard().Name, StringResources.Get(2390));
                    }
                    else
                    {
                        StringBuilder builder = new StringBuilder(StringResources.Get(2188));
                        // A separator goes between entries but not after the last; three stopped
                        // dependencies give name, sep, name, sep, name.
                        for (int i = 0; i < stoppedDependencies.Count; i++)
                        {
                            ServiceController dependency = stoppedDependencies[i];
                            try
                            {
                                builder.Append(dependency.ServiceName);
                            }
                            catch (InvalidOperationException exception)
                            {
                                bool nameFound = false;
                                string[] fieldNames = new string[] { StringResources.Get(2346), StringResources.Get(2370) };
                                foreach (string fieldName in fieldNames)
                                {
                                    FieldInfo field = dependency.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                                    if (field == null)
                                    {
                                        continue;
                                    }
                                    string value = Convert.ToString(field.GetValue(dependency));
                                    if (string.IsNullOrWhiteSpace(value))
                                    {
                                        continue;
                                    }
                                    builder.Append(value);
                                    nameFound = true;
                                    break;
                                }
                                if (!nameFound)
                                {
                                    builder.Append(exception.Message);
                                }
                            }

                            if (i < stoppedDependencies.Count - 1)
                            {
                                builder.Append(StringResources.Get(2382));
                            }
                        }
                        report = builder.ToString();
                    }
                }
            }

            // Prefix and newline wrap the report so that repeated appends stay one per line.
            report = string.Concat(StringResources.Get(2434), report, Environment.NewLine);
            bool written = false;
            try
            {
                // The report is first appended to a file in the data directory. If that fails it
                // goes to logFilePath, and failures in both are ignored.
                File.AppendAllText(Path.Combine(ShellApplication.GetHost().GetDataDirectory(), StringResources.Get(2454)), report);
                written = true;
            }
            catch (Exception)
            {
            }

            if (!written)
            {
                try
                {
                    File.AppendAllText(this.logFilePath, report);
                }
                catch (Exception)
                {
                }
            }

            ShellApplication.GetHost().Shutdown();
        }

        /// <summary>
        /// Returns true only if the user answers Yes, the service starts and the session refresh
        /// succeeds. Every other path shuts down or reports, then returns false, which ends
        /// MonitorService.
        /// </summary>
        private bool PromptRestartService()
        {
            MessageBoxResult result = MessageBoxHelper.ShowDialog(null, Calmedor.Localization.ResourceNames.ERROR_Service_Not_Started_Text, Calmedor.Localization.ResourceNames.Common_Error, MessageBoxButton.YesNo, MessageBoxImage.Hand, true, null, null);
            if (result != MessageBoxResult.Yes)
            {
                ShellApplication.GetHost().Shutdown();
                return false;
            }

            if (!ShellApplication.GetHost().GetServiceGuard().TryStart(true, false))
            {
                this.ReportServiceStartFailure();
                return false;
            }

            // Gives the newly started service a second before the session is refreshed against it.
            Thread.Sleep(1000);
            try
            {
                ((ILogSession)this.serviceInterface).Refresh();
                return true;
            }
            catch
            {
                this.ReportServiceStartFailure();
                return false;
            }
        }

        /// <summary>
        /// The monitor runs on the thread pool until PromptRestartService returns false.
        /// </summary>
        private void StartServiceMonitor()
        {
            Task.Run(new Action(this.MonitorService));
        }

        private void HandleException(Exception exception, string message, bool showSupportPage, bool exitProcess)
        {
            Calmedor.Common.Rpc.ServiceFaultException serviceFaultException = exception as Calmedor.Common.Rpc.ServiceFaultException;
            // A ServiceFaultException can opt out of Sentry through LogToSentry; every other
            // exception is sent.
            bool flag = (serviceFaultException != null ? serviceFaultException.LogToSentry : true);
            Calmedor.Common.Sentry.SentryMessage sentryMessage = null;
            if (flag)
            {
                sentryMessage = new Calmedor.Common.Sentry.SentryMessage()
                {
                    Exception = exception,
                    Message = message,
                    Level = Calmedor.ComLib.LogLevel.Info
                };
                SentryLogger.Me.EnqueueSentryMessage(sentryMessage);
            }

            // Polls every 50 ms with no timeout until the Sentry queue is empty, so queued events
            // are flushed before a possible Environment.Exit below.
            while (!SentryLogger.Me.IsEmpty)
            {
                Thread.Sleep(50);
            }

            bool logged = false;
            try
            {
                // If the logger throws, the text is appended to logFilePath instead: the message,
                // a separator and the exception, or just the exception when the message is empty.
                this.logger.Error(message, exception);
                logged = true;
            }
            catch (Exception)
            {
            }

            if (!logged)
            {
                try
                {
                    File.AppendAllText(this.logFilePath, string.IsNullOrEmpty(message) ? exception.ToString() : string.Concat(message, StringResources.Get(2472), exception?.ToString()));
                }
                catch (Exception)
                {
                }
            }

            // Runs on the UI dispatcher. The page receives the Sentry event id, or null when
            // nothing was sent, and its own failures are swallowed.
            if (showSupportPage && this.mainWindow != null)
            {
                UiDispatcher.Current.Invoke(new Action(() =>
                {
                    try
                    {
                        MainWindowViewModel viewModel = (MainWindowViewModel)((FrameworkElement)this.mainWindow).DataContext;
                        viewModel.ShowFailureContactSupportPage(sentryMessage?.EventId);
                    }
                    catch (Exception)
                    {
                    }
                }));
            }

            if (exitProcess)
            {
                // Ends the process with code -1 after Sentry, logging and the support page are
                // done.
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Dispatcher exceptions always show the support page and end the process.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            this.HandleException(e.Exception, StringResources.Get(2538), true, true);
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exits only when the runtime reports that the domain is terminating.
            this.HandleException((Exception)e.ExceptionObject, "Unhandled AppDomain exception", true, e.IsTerminating);
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Logs the base exception only, with no support page and no exit.
            this.HandleException(e.Exception.GetBaseException(), "Unobserved TPL Task Exception", false, false);
        }

        private void MonitorService()
        {
            while (true)
            {
                // A failed ping marks the service Stopped, then blocks this thread until the
                // restart prompt on the UI thread is answered.
                if (!((ILogSession)this.serviceInterface).Log.Ping())
                {
                    ShellApplication.GetHost().GetServiceGuard().SetStatus(ServiceControllerStatus.Stopped);
                    if (!UiDispatcher.Current.Invoke<bool>(new Func<bool>(this.PromptRestartService)))
                    {
                        return;
                    }
                }

                // Two seconds between pings, counted after any prompt has finished.
                Thread.Sleep(2000);
            }
        }
    }
}
