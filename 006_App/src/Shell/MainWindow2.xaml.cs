/*
 * Runs the main window, which the client services also use for dialogs, message boxes and tray
 * balloons once the constructor registers it. The constructor connects events from the connect
 * manager, auto-connect manager, updater and service connection to modal dialogs, and each of them
 * goes through ShowDialogCore on the dispatcher. Closing or minimizing never ends the window:
 * WndProc turns a minimize command into Close, and OnClosing cancels that and hides the window to
 * the tray. ShowDialogCore makes this window the dialog owner only after its content has rendered,
 * and an overlay follows activation and enabled state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using App.Navigation.Context;
using App.Servers.Events;
using App.Shell;
using App.TrayIcon;
using App.UiDispatch;
using App.Updates;
using Views.Main;
using App.Views.Status;
using App.Vpn;
using App.VpnClient;
using DialogWindows;
using Dialogs;
using ErrorDialogs;
using Hardcodet.Wpf.TaskbarNotification;
using Calmedor.Common.Localization;
using Calmedor.Common.Logging;
using Calmedor.Localization;
using Calmedor.ViewModels;
using SplitTunneling;
using TrayNotifications;
using UpdateChecker;
using VpnApp.Theme.Contracts.SettingsPage;
using VpnClient;
using VpnCommands;

namespace Shell
{
    internal partial class MainWindow2 : Window, WindowDialogs.IWindowDialogs, ITrayNotifier, WindowDialogs.IMessageBoxService
    {
        /// <summary>
        /// Win32 system-command message and its minimize code, matched in WndProc so that
        /// minimizing goes through Close and hides to the tray.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MINIMIZE = 0xF020;

        private readonly IClientServices _services;
        /// <summary>
        /// Callback for the next balloon click, set by ShowTrayIconMessage and cleared after one
        /// click in OnTrayBalloonTipClicked.
        /// </summary>
        private Action _balloonClickAction;
        /// <summary>
        /// Prevents the first-close tray hint from showing again during this run, while the saved
        /// TrayMessageShown setting prevents it in later runs.
        /// </summary>
        private bool _trayHintShown;
        /// <summary>
        /// Becomes true in OnContentRendered, and until then ShowDialogCore leaves dialogs without
        /// an owner and disables this window by hand instead.
        /// </summary>
        private bool _contentRendered;
        private readonly ILogger _logger;
        /// <summary>
        /// True while ShowHostWindowDialog is running, so a second request returns null instead of
        /// opening another host window.
        /// </summary>
        private bool _hostDialogOpen;

        private AppConfiguration.IAppConfiguration AppSettings
        {
            get { return _services.AppSettings; }
        }

        internal MainWindow2(IClientServices services)
        {
            _logger = LoggerFactory.Get(ResourceLoader.StringResources.GetString(3912));
            InitializeComponent();
            _services = services;
            // The window registers itself as the services' dialog provider before any handler that
            // raises dialogs is attached.
            _services.SetWindowDialogs(this);
            // Closing the window only hides it, so the tray icon and any open balloon are released
            // when the dispatcher shuts down.
            Dispatcher.ShutdownFinished += (sender, args) =>
            {
                trayIcon.CloseBalloon();
                trayIcon.Dispose();
            };
            DataContext = new MainWindowViewModel(services);
            // Disconnect dialogs are queued with BeginInvoke, so the code raising the event does
            // not wait for the user.
            services.ConnectManager.AddDisconnectingHandler((sender, args) =>
                BeginShowDialog(
                    () => new VpnRecovery.MainWindow2
                    {
                        DataContext = new VpnCommandViewModel(_services.ConnectManager)
                    },
                    ResourceLoader.StringResources.GetString(28964)));
            services.AutoConnectManager.AddServerChangedHandler(new EventHandler<WifiChangedEventArgs>((sender, args) =>
                ShowHostWindowDialog(
                    () =>
                    {
                        WifiConnectUi.WifiConnectDialog dialog = new WifiConnectUi.WifiConnectDialog(services, args);
                        dialog.SetContentFactory(() => new StatusView());
                        return dialog;
                    },
                    ResourceLoader.StringResources.GetString(29008))));
            services.Updater.StatusChanged += (sender, args) =>
            {
                // The updater's event waits for the dialog; only an explicit true result marks the
                // event handled, so false or null leaves it unhandled.
                bool? result = InvokeDialog(
                    () =>
                    {
                        UpdateChecker.NavigationDialog dialog = new UpdateChecker.NavigationDialog();
                        dialog.DataContext = new UpdateNotifier(args.GetSender(), services);
                        return dialog;
                    },
                    ResourceLoader.StringResources.GetString(3602));
                if (result == true)
                {
                    args.SetHandled(true);
                }
            };
            services.ServiceInterface.Connection.HideFirewallException += (sender, args) =>
                ShowHostWindowDialog(
                    () =>
                    {
                        FirewallErrorViewModel viewModel = new FirewallErrorViewModel(services);
                        viewModel.SetContentFactory(() => new MainView());
                        return viewModel;
                    },
                    ResourceLoader.StringResources.GetString(29048));
            new TrayNotifier(services).Initialize();
        }

        internal void ApplyStartupVisibility()
        {
            Calmedor.Configuration.Settings settings = AppSettings.Settings;
            // The page is chosen before visibility: when HasChanges reports true, the stored
            // access token goes into the session and the main page opens, otherwise the start page
            // does.
            if (AppSettings.HasChanges())
            {
                _logger.Debug(ResourceLoader.StringResources.GetString(3936));
                _services.GetClientSession().SetSessionToken(settings.AccessToken);
                ((MainWindowViewModel)DataContext).ShowMainPage(true, false);
            }
            else
            {
                _logger.Debug(ResourceLoader.StringResources.GetString(3978));
                ((MainWindowViewModel)DataContext).ShowStartPage();
            }

            // A window hidden at startup still has its page set, so a later ShowWindow shows that
            // page.
            if (settings.StartMinimized)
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
            Show();
            Activate();
            return this;
        }

        private void OnShowMenuItemClick(object sender, RoutedEventArgs e)
        {
            _logger.Debug(ResourceLoader.StringResources.GetString(4062));
            ShowWindow();
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            ((HwndSource)PresentationSource.FromVisual(this)).AddHook(WndProc);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window alive; it is only hidden and can be brought back by
            // ShowWindow from the tray menu.
            e.Cancel = true;
            Hide();
            // The hint balloon appears at most once, because both the in-memory flag and the saved
            // setting stop it after the first close.
            if (_trayHintShown)
            {
                return;
            }
            Calmedor.Configuration.Settings settings = AppSettings.Settings;
            if (settings.TrayMessageShown)
            {
                return;
            }
            ShowTrayIconMessage(ResourceNames.UI_trayIcon_BallonTipText.ToString(), "", null, 0);
            _trayHintShown = true;
            settings.TrayMessageShown = true;
            AppSettings.Save();
        }

        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout, bool flag)
        {
            trayIcon.ShowCustomBalloon(balloon, animation, timeout, flag);
        }

        public void CloseBalloon()
        {
            trayIcon.CloseBalloon();
        }

        private bool? InvokeDialog(Func<Window> windowFactory, string title)
        {
            // Invoke blocks the caller until the dialog closes and returns its result, and because
            // the factory runs inside the delegate, the window is built on the dispatcher thread.
            return DispatcherProvider.Current.Invoke<bool?>(() => ShowDialogCore(windowFactory(), title));
        }

        private void BeginShowDialog(Func<Window> windowFactory, string title)
        {
            // Fire-and-forget variant whose dialog result is discarded.
            DispatcherProvider.Current.BeginInvoke<bool?>(() => ShowDialogCore(windowFactory(), title));
        }

        public bool? ShowHostWindowDialog(Func<DialogWindowBase> contentFactory, string title)
        {
            if (_hostDialogOpen)
            {
                _logger.Warn(ResourceLoader.StringResources.GetString(4110));
                return null;
            }
            _hostDialogOpen = true;
            // The main window is shown first, so that once content has rendered the host window
            // gets a visible owner.
            bool? result = DispatcherProvider.Current.Invoke<bool?>(() =>
            {
                App.Shell.MainWindow hostWindow = new App.Shell.MainWindow
                {
                    DataContext = contentFactory()
                };
                ShowWindow();
                return ShowDialogCore(hostWindow, title);
            });
            // The flag is cleared after the synchronous Invoke returns, which lets the next host
            // dialog request go through.
            _hostDialogOpen = false;
            return result;
        }

        public void ShowTrayIconMessage(string message, string title = "", Action onClick = null, int delayMilliseconds = 0)
        {
            Action showAction = () =>
            {
                // The click callback is stored and the handler is attached only when one is given;
                // OnTrayBalloonTipClicked detaches it after one click.
                if (onClick != null)
                {
                    _balloonClickAction = onClick;
                    trayIcon.TrayBalloonTipClicked += OnTrayBalloonTipClicked;
                }
                // The balloon uses the tray's own icon when it has one and falls back to the stock
                // info icon otherwise.
                System.Drawing.Icon icon = trayIcon.Icon;
                if (icon != null)
                {
                    trayIcon.ShowBalloonTip(title, message, icon, true);
                }
                else
                {
                    trayIcon.ShowBalloonTip(title, message, BalloonIcon.Info);
                }
            };

            if (delayMilliseconds > 0)
            {
                // The delay runs on a pool thread so neither the caller nor the UI thread waits;
                // for example, 3000 sleeps three seconds and then queues the balloon on the
                // dispatcher.
                Task.Run(() =>
                {
                    Thread.Sleep(delayMilliseconds);
                    Dispatcher.BeginInvoke(showAction, Array.Empty<object>());
                });
            }
            else
            {
                Dispatcher.BeginInvoke(showAction, Array.Empty<object>());
            }
        }

        private void OnTrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            // The handler is detached before anything else so it fires for a single click, and the
            // callback is cleared after it runs.
            trayIcon.TrayBalloonTipClicked -= OnTrayBalloonTipClicked;
            Action action = _balloonClickAction;
            if (action != null)
            {
                action();
            }
            _balloonClickAction = null;
        }

        private void OnTrayBalloonTipShown(object sender, RoutedEventArgs e)
        {
            // The single-argument Timer constructor passes the timer itself as the state, which
            // OnBalloonTimerElapsed uses to dispose it; a due time of 5 s with period 0 fires
            // once, closing the balloon five seconds after it appears.
            Timer timer = new Timer(OnBalloonTimerElapsed);
            timer.Change(TimeSpan.FromSeconds(5d), TimeSpan.FromSeconds(0d));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Windows uses the low four bits of wParam internally, so they are masked off before
            // the comparison, for example 0xF022 & 0xFFF0 = 0xF020; handled suppresses the real
            // minimize, and Close then hides the window through OnClosing.
            if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_MINIMIZE)
            {
                handled = true;
                Close();
            }
            return IntPtr.Zero;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            _contentRendered = true;
        }

        private void OnSettingsMenuItemClick(object sender, RoutedEventArgs e)
        {
            ShowWindow();
            ((INavigationService)DataContext).ShowPage(CalmeDorPages.Settings, null);
        }

        private void UpdateOverlayVisibility()
        {
            Visibility visibility;
            // The overlay is hidden only when the window is enabled and is either active or the
            // sole open window; with a dialog open and focused, two windows exist and this one is
            // inactive, so the overlay shows.
            if (IsEnabled && (IsActive || Application.Current.Windows.Count <= 1))
            {
                visibility = Visibility.Hidden;
            }
            else
            {
                visibility = Visibility.Visible;
            }
            OverlayRect.Visibility = visibility;
        }

        private void OnDialogActivated(object sender, EventArgs e)
        {
            // When a dialog activates, the last visible owned window is activated, keeping the
            // most recent dialog in front.
            Window ownedWindow = OwnedWindows.OfType<Window>().LastOrDefault();
            if (ownedWindow != null && ownedWindow.IsVisible)
            {
                ownedWindow.Activate();
            }
            UpdateOverlayVisibility();
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
            UpdateOverlayVisibility();
        }

        private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Inactive windows are skipped because OnDeactivated has already updated the overlay
            // for that state.
            if (!IsActive)
            {
                return;
            }
            UpdateOverlayVisibility();
        }

        public IEnumerable<ISplitTunnelingApplicationInfoVM> ShowManageSplitTunnelingAppsWindow(string title, IEnumerable<ISplitTunnelingApplicationInfoVM> applications)
        {
            ConfirmDialog dialog = new ConfirmDialog
            {
                DataContext = new SplitTunnelingAppsViewModel(title, applications)
            };
            // A true result returns only the entries marked Selected; false or null returns an
            // empty sequence, never null.
            if (ShowDialogCore(dialog, ResourceLoader.StringResources.GetString(4184)).GetValueOrDefault(false))
            {
                return ((SplitTunnelingAppsViewModel)dialog.DataContext).Apps
                    .Where(app => app.Selected);
            }
            return Enumerable.Empty<SplitTunnelingAppInfoBase>();
        }

        private bool? ShowDialogCore(Window dialog, string title)
        {
            _logger.Debug(string.Format(ResourceLoader.StringResources.GetString(4248), title, _contentRendered));
            // A dialog cannot be owned by this window before its content has rendered, so it opens
            // without an owner.
            dialog.Owner = _contentRendered ? this : null;
            if (dialog.Owner == null)
            {
                // Without an owner, this window is disabled by hand, and the finally block enables
                // it again even if ShowDialog throws.
                IsEnabled = false;
            }
            try
            {
                dialog.Activated += OnDialogActivated;
                return dialog.ShowDialog();
            }
            finally
            {
                // The handler is detached in finally so that dialog objects do not keep
                // subscriptions after they close.
                dialog.Activated -= OnDialogActivated;
                if (dialog.Owner == null)
                {
                    IsEnabled = true;
                }
                // After the dialog closes, a rendered main window is shown and activated, which
                // brings back a window that had been hidden to the tray.
                if (_contentRendered)
                {
                    Show();
                    Activate();
                }
            }
        }

        public MessageBoxResult ShowMessageBox(ResourceName text, ResourceName caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            // ShowWindow shows the window and is also the message box owner; Invoke makes the call
            // synchronous from whichever thread calls it.
            return DispatcherProvider.Current.Invoke<MessageBoxResult>(() =>
                MessageDialog.Show(ShowWindow(), text, caption, buttons, icon));
        }

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            return DispatcherProvider.Current.Invoke<MessageBoxResult>(() =>
                MessageDialog.Show(ShowWindow(), text, caption, buttons, icon));
        }

        public MessageBoxResult ShowMessageBoxDialog(ResourceName text, ResourceName caption, MessageBoxButton buttons, MessageBoxImage icon, bool doNotSetOwner = false, ResourceName yesButtonCaption = null, ResourceName noButtonCaption = null)
        {
            // doNotSetOwner and the custom button captions go to MessageDialog.ShowCustom
            // unchanged.
            return DispatcherProvider.Current.Invoke<MessageBoxResult>(() =>
                MessageDialog.ShowCustom(ShowWindow(), text, caption, buttons, icon, doNotSetOwner, yesButtonCaption, noButtonCaption));
        }

        private void OnBalloonTimerElapsed(object state)
        {
            Timer timer = (Timer)state;
            // Timer callbacks run on a pool thread, so closing the balloon is queued on the
            // dispatcher, and the one-shot timer is then disposed.
            Dispatcher.BeginInvoke(new Action(() => trayIcon.CloseBalloon()), Array.Empty<object>());
            timer.Dispose();
        }
    }
}
