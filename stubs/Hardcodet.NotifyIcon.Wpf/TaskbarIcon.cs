// Stand-in for Hardcodet.NotifyIcon.Wpf's TaskbarIcon (not served by any registry here): a WPF element
// that shows a tray icon through Windows Forms' NotifyIcon, opens its ContextMenu on a right click,
// shows standard and custom balloons and raises the routed events the GUI listens to.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>Numbered as Windows Forms' ToolTipIcon, which ShowBalloonTip hands it on as.</summary>
    public enum BalloonIcon
    {
        Info = 1
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayBalloonTipClickedEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayBalloonTipClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent TrayBalloonTipShownEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayBalloonTipShown), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon), new PropertyMetadata(null, OnIconSourceChanged));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(TaskbarIcon), new PropertyMetadata(null, OnToolTipTextChanged));

        private readonly Forms.NotifyIcon _notifyIcon;
        private Popup _customBalloon;
        private DispatcherTimer _balloonTimer;
        private System.Drawing.Icon _icon;

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            _notifyIcon = new Forms.NotifyIcon { Visible = true };
            _notifyIcon.MouseUp += OnNotifyIconMouseUp;
            _notifyIcon.BalloonTipClicked += (s, e) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent, this));
            _notifyIcon.BalloonTipShown += (s, e) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipShownEvent, this));
        }

        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add => AddHandler(TrayBalloonTipClickedEvent, value);
            remove => RemoveHandler(TrayBalloonTipClickedEvent, value);
        }

        public event RoutedEventHandler TrayBalloonTipShown
        {
            add => AddHandler(TrayBalloonTipShownEvent, value);
            remove => RemoveHandler(TrayBalloonTipShownEvent, value);
        }

        /// <summary>The icon shown in the notification area.</summary>
        public System.Drawing.Icon Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                _notifyIcon.Icon = value;
            }
        }

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        public string ToolTipText
        {
            get => (string)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        private static void OnIconSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var owner = (TaskbarIcon)o;
            var uri = (e.NewValue as System.Windows.Media.Imaging.BitmapImage)?.UriSource ?? TryGetUri(e.NewValue);
            owner.Icon = uri == null ? null : LoadIcon(uri);
        }

        private static Uri TryGetUri(object source)
        {
            return Uri.TryCreate(source?.ToString(), UriKind.RelativeOrAbsolute, out var uri) ? uri : null;
        }

        private static System.Drawing.Icon LoadIcon(Uri uri)
        {
            try
            {
                Stream stream = uri.IsAbsoluteUri && uri.IsFile
                    ? File.OpenRead(uri.LocalPath)
                    : Application.GetResourceStream(uri)?.Stream;
                if (stream == null) return null;
                using (stream)
                {
                    return new System.Drawing.Icon(stream);
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static void OnToolTipTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var text = (string)e.NewValue ?? string.Empty;
            // NotifyIcon.Text holds at most 63 characters.
            ((TaskbarIcon)o)._notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void OnNotifyIconMouseUp(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Right || ContextMenu == null) return;
            ContextMenu.DataContext = DataContext;
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            _notifyIcon.ShowBalloonTip(10000, title, message, (Forms.ToolTipIcon)(int)symbol);
        }

        public void ShowBalloonTip(string title, string message, System.Drawing.Icon customIcon, bool largeIcon)
        {
            // NotifyIcon shows the tray icon itself beside a balloon with no stock symbol.
            _notifyIcon.ShowBalloonTip(10000, title, message, Forms.ToolTipIcon.None);
        }

        /// <summary>
        /// Shows a WPF element in a popup at the mouse position (where the tray was clicked);
        /// a timeout closes it, and staysOpen keeps it open when the user clicks elsewhere.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout, bool staysOpen)
        {
            CloseBalloon();
            _customBalloon = new Popup
            {
                Child = balloon,
                PopupAnimation = animation,
                AllowsTransparency = true,
                Placement = PlacementMode.Mouse,
                StaysOpen = staysOpen,
                IsOpen = true
            };
            if (timeout.HasValue)
            {
                _balloonTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                _balloonTimer.Tick += (s, e) => CloseBalloon();
                _balloonTimer.Start();
            }
        }

        public void CloseBalloon()
        {
            _balloonTimer?.Stop();
            _balloonTimer = null;
            if (_customBalloon == null) return;
            _customBalloon.IsOpen = false;
            _customBalloon.Child = null;
            _customBalloon = null;
        }

        public void Dispose()
        {
            CloseBalloon();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
