/*
 * A recovery window that, once rendered, brings itself to the front, runs the kill-switch script
 * with the app host's settings, and shows the script's progress messages before enabling its two
 * buttons.
 */
using System;
using System.Windows;
using System.Windows.Input;

using App.Navigation.Context;
using App.Reporting;
using KillSwitchScripts;
using StartupBootstrap;

namespace VpnRecovery {
    public partial class MainWindow2 : Window, IProgressReporter {
        /// <summary>
        /// Either button closes the window; its command, bound to the recovery view model, does
        /// the chosen work.
        /// </summary>
        public MainWindow2() {
            InitializeComponent();
            rootGrid.StatusChanged += (sender, e) => DialogResult = true;
        }

        protected override void OnContentRendered(EventArgs e) {
            base.OnContentRendered(e);

            Activate();
            // Turning Topmost on and then off raises the window above others without pinning it
            // there.
            Topmost = true;
            Focus();
            Topmost = false;

            ScriptRunner.EnableKillSwitch(StartupApplication.GetAppHost().AppSettings, this);

            var rootGrid = this.rootGrid;
            // The buttons are enabled only after the script call returns.
            rootGrid.btnReconnectToVPN.IsEnabled = true;
            rootGrid.btnReenableInternet.IsEnabled = true;
        }

        public void ProgressChanged(int percentage, string message) {
            var rootGrid = this.rootGrid;
            rootGrid.txtOutput.Visibility = Visibility.Visible;
            // The percentage is ignored, and each message is appended on its own line.
            rootGrid.txtOutput.AppendText(message + Environment.NewLine);
        }

        private void OnWindowMouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton != MouseButton.Left) {
                return;
            }
            // DragMove is called only while the left button is still held, because WPF throws
            // otherwise.
            if (e.ButtonState == MouseButtonState.Pressed && Mouse.LeftButton == MouseButtonState.Pressed) {
                DragMove();
            }
        }
    }
}
