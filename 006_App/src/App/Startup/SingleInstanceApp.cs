namespace App.Startup
{
    using System.Windows;

    /// <summary>
    /// Relies on the Visual Basic application model so a second launch is routed to the running
    /// copy instead of starting a new process.
    /// </summary>
    internal class SingleInstanceApp : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        public SingleInstanceApp()
        {
            // Setup the Visual Basic app loader
            this.IsSingleInstance = true;
        }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            // Create the WPF app and launch the main window
            var app = new StartupBootstrap.StartupApplication();
            app.Prestart();
            app.Run();
            // Run blocks until the WPF app exits; returning false stops the Visual Basic loader
            // from running its own message loop afterwards.
            return false;
        }


        protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs eventArgs)
        {
            // bring the app to foreground if executed second time
            var mainWindow = Application.Current.MainWindow as global::Shell.MainWindow2;
            // No window yet (still starting up) means there is nothing to bring forward.
            if (mainWindow == null) return;

            if (ShowsWindowOnRelaunch(eventArgs.CommandLine))
            {
                mainWindow.ShowWindow();
                mainWindow.Activate();
            }
        }

        /// <summary>
        /// The relaunch switches, apart from the window so they can be read without WPF.
        /// </summary>
        internal static bool ShowsWindowOnRelaunch(System.Collections.Generic.ICollection<string> commandLine)
        {
            // A relaunch carrying /delayedVisible leaves the window exactly as it is.
            if (commandLine.Contains("/delayedVisible"))
            {
                return false;
            }

            // Only a plain relaunch, without /hide, shows and focuses the window.
            return !commandLine.Contains("/hide");
        }
    }
}
