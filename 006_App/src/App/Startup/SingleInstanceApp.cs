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

            // A relaunch carrying /delayedVisible leaves the window exactly as it is.
            if (eventArgs.CommandLine.Contains("/delayedVisible"))
            {
                return;
            }

            // Only a plain relaunch, without /hide, shows and focuses the window.
            if (!eventArgs.CommandLine.Contains("/hide"))
            {
                mainWindow.ShowWindow();
                mainWindow.Activate();
            }
        }
    }
}
