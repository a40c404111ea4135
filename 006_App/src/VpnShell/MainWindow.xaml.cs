/*
 * A main window that is driven from a tray icon: closing it only hides it, and the first close
 * shows a tray balloon once and records that in the saved settings. Every dialog goes through the
 * private ShowDialog. It makes this window the owner only after the content has rendered, and
 * otherwise disables this window until the dialog returns. Calls from other threads reach the UI
 * through WindowThread.Current or Dispatcher. ShowHostWindowDialog uses the dialogActive flag to
 * refuse a second host dialog while one is still open.
 */
using EHBjmSNF4b77q1UyYl;
using fOK2CHsYEoNr6E7JJY4;
using Hardcodet.Wpf.TaskbarNotification;
using Calmedor.Common.Localization;
using Calmedor.Common.Logging;
using Calmedor.ViewModels;
using O8egiisUrZ7AD9lpfW8;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using VpnApp.Theme.Contracts.SettingsPage;
using vvRwLoONfQNIEAJTX81;
using w8Cl8D7sEss0mXlb3s;
using WifiEvents;

namespace VpnShell
{
    internal partial class MainWindow : Window, IMainWindow, ITrayMainWindow, MessageDialogHost
    {
        private readonly AppHost app;
        private readonly ILogger log;
        /// <summary>
        /// Only the latest action passed to ShowTrayIconMessage is kept; it is cleared after it
        /// runs on a balloon click.
        /// </summary>
        private Action balloonClickAction;
        /// <summary>
        /// Set after the first close that shows the tray balloon, so later closes only hide the
        /// window.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Stays false until OnContentRendered, and decides whether dialogs can be owned by this
        /// window.
        /// </summary>
        private bool isRendered;
        /// <summary>
        /// Guards ShowHostWindowDialog against nested calls, including a reentrant call made while
        /// a dialog is open.
        /// </summary>
        private bool dialogActive;

        private SettingsHolder AppSettings => app.AppSettings;

        internal void ApplyStartupVisibility()
        {
            // With saved user settings, the status message and the main page are shown; without
            // them, the view model's main page action runs instead.
            if (AppSettings.HasUserSettings())
            {
                log.Debug(Diagnostics2.ResourceStrings.GetString(3936));
                app.GetSettingsProvider().ShowStatusMessage(AppSettings.Settings.UserSettings);
                ((MainViewModel)DataContext).ShowMainPage(true, false);
            }
            else
            {
                log.Debug(Diagnostics2.ResourceStrings.GetString(3978));
                ((MainViewModel)DataContext).RunMainPageAction();
            }

            // Page selection happens first, so a window started minimized is already set up when
            // it is first shown.
            if (AppSettings.Settings.StartMinimized)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        public Window ShowWindow()
        {
            // Activate after Show brings a hidden window to the front, so dialogs and message
            // boxes opened next appear over it.
            Show();
            Activate();
            return this;
        }

        private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            log.Debug(Diagnostics2.ResourceStrings.GetString(4062));
            ShowWindow();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            ((HwndSource)PresentationSource.FromVisual(this)).AddHook(WndProc);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The window is never closed here: closing is cancelled and the window is hidden, so
            // the app keeps running behind the tray icon.
            e.Cancel = true;
            Hide();

            if (closing)
            {
                return;
            }

            // Both the in-memory flag and the saved TrayMessageShown setting stop the balloon, so
            // it appears at most once across runs.
            if (AppSettings.Settings.TrayMessageShown)
            {
                return;
            }

            ShowTrayIconMessage(global::Calmedor.Localization.ResourceNames.UI_trayIcon_BallonTipText.ToString(), "", null, 0);
            closing = true;
            AppSettings.Settings.TrayMessageShown = true;
            // Saving right away keeps the flag set even if the process ends without another save.
            AppSettings.Save();
        }

        public void ShowCustomBalloon(UIElement content, PopupAnimation animation, int? timeout, bool showOnlyWhenPopupIsTaller)
        {
            trayIcon.ShowCustomBalloon(content, animation, timeout, showOnlyWhenPopupIsTaller);
        }

        public void CloseBalloon()
        {
            trayIcon.CloseBalloon();
        }

        private bool? ShowAfterLoadedDialog(Func<Window> windowCreator, string tag)
        {
            // Blocks until the dialog closes and returns its result, because Invoke waits for the
            // delegate to finish.
            return WindowThread.Current.Invoke<bool?>(delegate
            {
                Window window = windowCreator();
                return ShowDialog(window, tag);
            });
        }

        private void ShowAfterLoadedAsyncDialog(Func<Window> windowCreator, string tag)
        {
            // Queues the dialog without waiting; the dialog result is dropped.
            WindowThread.Current.BeginInvoke<bool?>(delegate
            {
                Window window = windowCreator();
                return ShowDialog(window, tag);
            });
        }

        public bool? ShowHostWindowDialog(Func<ModalWindowBase> createContent, string tag)
        {
            if (dialogActive)
            {
                log.Warn(Diagnostics2.ResourceStrings.GetString(4110));
                // A null result means the request was refused, which callers cannot tell apart
                // from a dialog closed without a result.
                return default(bool?);
            }

            dialogActive = true;
            bool? result = WindowThread.Current.Invoke<bool?>(delegate
            {
                // The content factory runs inside the delegate, so the view model is built on the
                // same thread as the host window.
                var window = new ModalHostWindow { DataContext = createContent() };
                ShowWindow();
                return ShowDialog(window, tag);
            });
            dialogActive = false;
            return result;
        }

        public void ShowTrayIconMessage(string messageText, string title = "", Action action = null, int delayMs = 0)
        {
            // The same delegate serves both the immediate and the delayed paths, and always runs
            // on this window's Dispatcher.
            Action showBalloon = delegate
            {
                if (action != null)
                {
                    balloonClickAction = action;
                    // The handler is attached only for balloons that carry an action, and it
                    // removes itself on the first click.
                    trayIcon.TrayBalloonTipClicked += TrayIcon_BalloonTipClicked;
                }

                System.Drawing.Icon icon = trayIcon.Icon;
                // Without a tray icon image, the stock Info balloon icon is used; otherwise the
                // tray's own icon is shown large.
                if (icon == null)
                {
                    trayIcon.ShowBalloonTip(title, messageText, BalloonIcon.Info);
                    return;
                }

                trayIcon.ShowBalloonTip(title, messageText, icon, true);
            };

            if (delayMs > 0)
            {
                // The wait runs on a pool thread, so the UI thread stays free; for example,
                // delayMs 3000 queues the balloon about three seconds later.
                Task.Run(delegate
                {
                    Thread.Sleep(delayMs);
                    Dispatcher.BeginInvoke(showBalloon);
                });
                return;
            }

            Dispatcher.BeginInvoke(showBalloon);
        }

        private void TrayIcon_BalloonTipClicked(object sender, RoutedEventArgs e)
        {
            trayIcon.TrayBalloonTipClicked -= TrayIcon_BalloonTipClicked;
            Action action = balloonClickAction;
            if (action != null)
            {
                action();
            }
            balloonClickAction = null;
        }

        private void TrayIcon_BalloonTipShown(object sender, RoutedEventArgs e)
        {
            Timer timer = null;
            // One-shot timer: the due time is five seconds and a period of zero means it fires
            // once. The callback closes the balloon on the UI thread and then disposes the timer.
            timer = new Timer(delegate
            {
                Dispatcher.BeginInvoke(new Action(() => trayIcon.CloseBalloon()));
                timer.Dispose();
            });
            timer.Change(TimeSpan.FromSeconds(5.0), TimeSpan.FromSeconds(0.0));
        }

        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The low four bits of wParam are cleared before the comparison. A match is marked
            // handled and turned into Close, which Window_Closing turns into a hide.
            if (msg == 274 && ((int)wParam & 0xFFF0) == 61472)
            {
                handled = true;
                Close();
            }

            return IntPtr.Zero;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            isRendered = true;
        }

        private void SettingsMenuItem_Click(object sender, RoutedEventArgs ev)
        {
            ShowWindow();
            ((IntroContext)DataContext).ShowPage(CalmeDorPages.Settings, null);
        }

        private void UpdateOverlay()
        {
            // The overlay shows while this window is disabled, or while it is inactive and the
            // application has more than one window, for example when a dialog has focus.
            OverlayRect.Visibility = (!IsEnabled || (!IsActive && Application.Current.Windows.Count > 1)) ? Visibility.Visible : Visibility.Hidden;
        }

        private void Dialog_Activated(object sender, EventArgs e)
        {
            // Reactivating the last visible owned window keeps the newest dialog on top whenever
            // any dialog gets activated.
            Window window = OwnedWindows.OfType<Window>().LastOrDefault();
            if (window != null && window.IsVisible)
            {
                window.Activate();
            }
            UpdateOverlay();
        }

        private void Window_ActivationChanged(object sender, EventArgs e)
        {
            UpdateOverlay();
        }

        private void Window_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the active window refreshes here; inactive state is handled by the activation
            // events.
            if (IsActive)
            {
                UpdateOverlay();
            }
        }

        public IEnumerable<ISplitTunnelingApplicationInfoVM> ShowManageSplitTunnelingAppsWindow(string filePath, IEnumerable<ISplitTunnelingApplicationInfoVM> apps)
        {
            var window = new SplitTunnelingAppsWindow { DataContext = new SplitTunnelingAppsViewModel(filePath, apps) };
            // Only a true dialog result returns the apps marked Selected; cancel or null returns
            // an empty sequence, not the original list.
            return ShowDialog(window, "Select Applications").GetValueOrDefault(false)
                    ? ((SplitTunnelingAppsViewModel)window.DataContext).Apps.Where((app) => app.Selected)
                    : Enumerable.Empty<ISplitTunnelingApplicationInfoVM>();
        }

        private bool? ShowDialog(Window dialog, string tag)
        {
            log.Debug(string.Format(Diagnostics2.ResourceStrings.GetString(4248), tag, isRendered));

            // Before the first render the dialog gets no owner, and the main window is disabled
            // instead to block input while the dialog is open.
            dialog.Owner = (isRendered ? this : null);

            if (dialog.Owner == null)
            {
                IsEnabled = false;
            }

            try
            {
                dialog.Activated += Dialog_Activated;
                bool? result = dialog.ShowDialog();
                return result;
            }
            finally
            {
                // The finally block undoes the setup even if ShowDialog throws: it detaches the
                // handler and re-enables the window. After rendering, it also brings the main
                // window back to the front.
                dialog.Activated -= Dialog_Activated;
                if (dialog.Owner == null)
                {
                    IsEnabled = true;
                }
                if (isRendered)
                {
                    Show();
                    Activate();
                }
            }
        }

        public MessageBoxResult ShowMessageBox(ResourceName resourceTitle, ResourceName resourceMessage, MessageBoxButton buttons, MessageBoxImage image)
        {
            // ShowWindow runs first on the window thread, so the message box always has a visible
            // window behind it.
            return WindowThread.Current.Invoke(() => ShowWindow().ShowMessageBox(resourceTitle, resourceMessage, buttons, image));
        }

        public MessageBoxResult ShowMessageBox(string title, string message, MessageBoxButton buttons, MessageBoxImage image)
        {
            return WindowThread.Current.Invoke(() => ShowWindow().ShowMessageBox(title, message, buttons, image));
        }

        public MessageBoxResult ShowMessageBoxDialog(ResourceName title, ResourceName message, MessageBoxButton buttons, MessageBoxImage image,
            bool withCheckbox = false, ResourceName quotedMessage = null, ResourceName checkboxText = null)
        {
            return WindowThread.Current.Invoke(() => ShowWindow().ShowMessageBoxDialog(title, message, buttons, image, withCheckbox, quotedMessage, checkboxText));
        }

        private void OnDispatcherShutdownFinished(object sender, EventArgs e)
        {
            trayIcon.CloseBalloon();
            // The balloon is closed before the icon is disposed, so no balloon stays open for a
            // released icon.
            trayIcon.Dispose();
        }

        private void OnTrayIconStartup(object sender, EventArgs e)
        {
            // Queued without waiting, so startup handling is not blocked by the connect window.
            ShowAfterLoadedAsyncDialog(CreateConnectWindow, Diagnostics2.ResourceStrings.GetString(28844));
        }

        private Window CreateConnectWindow()
        {
            var window = new ConnectWindow();
            window.DataContext = new ConnectWindowViewModel(app.ConnectManager);
            return window;
        }

        private void OnWifiInfoReceived(object sender, WifiInfoEventArgs args)
        {
            ShowHostWindowDialog(delegate
            {
                var viewModel = new WifiDialogViewModel(app, args);
                viewModel.SetContentFactory(() => new WifiDialogView());
                return viewModel;
            }, Diagnostics2.ResourceStrings.GetString(28888));
        }

        private void OnAppWindowRequested(object sender, AppWindowRequestEventArgs args)
        {
            bool? result = ShowAfterLoadedDialog(delegate
            {
                var window = new AppRequestWindow();
                window.DataContext = new AppRequestViewModel(args.GetRequest(), app);
                return window;
            }, Diagnostics2.ResourceStrings.GetString(3602));

            // Only a true result is passed back; false or null leaves the request's result unset.
            if (result == true)
            {
                args.SetResult(true);
            }
        }

        private void OnSettingsRequested(object sender, EventArgs e)
        {
            ShowHostWindowDialog(CreateSettingsViewModel, Diagnostics2.ResourceStrings.GetString(28928));
        }

        private ModalWindowBase CreateSettingsViewModel()
        {
            var viewModel = new SettingsDialogViewModel(app);
            // The view is created through a factory, so the view model decides when the view is
            // built.
            viewModel.SetContentFactory(() => new SettingsDialogView());
            return viewModel;
        }
    }
}
