/*
 * Hosts an embedded browser and a clickable label, and exposes them through a bindable Title, an
 * icon built from the running executable, and URL navigation. Callers subscribe to the two private
 * events only through the Add/Remove methods: label clicks raise Clicked, and the browser's page
 * loads are relayed to LoadCompleted with this control as sender.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Calmedor.Common.Logging;

namespace BrowserViews
{
    public partial class BrowserControl
    {
        /// <summary>
        /// Registered as a dependency property so Title can be bound or styled from XAML; with no
        /// metadata it reads null until set.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title",
                typeof(string), typeof(BrowserControl));

        private event Action Clicked;

        private event LoadCompletedEventHandler LoadCompleted;

        public BrowserControl()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates eBrowser; from here every page load
            // reaches the LoadCompleted handlers.
            eBrowser.Browser.LoadCompleted += OnBrowserLoadCompleted;
        }

        public void AddAction(Action handler)
        {
            Clicked += handler;
        }

        public void RemoveAction(Action handler)
        {
            Clicked -= handler;
        }

        public void AddLoadCompleted(LoadCompletedEventHandler handler)
        {
            LoadCompleted += handler;
        }

        public void RemoveLoadCompleted(LoadCompletedEventHandler handler)
        {
            LoadCompleted -= handler;
        }

        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public ImageSource Icon
        {
            get
            {
                Bitmap i = null;
                try
                {
                    // Reads the icon associated with the entry assembly's module file and converts
                    // it to a GDI+ bitmap.
                    i = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().ManifestModule.Name)?.ToBitmap();
                    if (i == null)
                        return null;
                    // The bitmap is copied out as PNG bytes so the finally block can dispose it on
                    // every path, including the null return.
                    var s = new MemoryStream();
                    i.Save(s, ImageFormat.Png);
                    return BitmapFrame.Create(s);
                }
                finally
                {
                    i?.Dispose();
                }
            }
        }

        /// <summary>
        /// Pressing darkens the label text; it turns white again only when the pointer leaves, not
        /// on release.
        /// </summary>
        private void OnLabelPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((TextBlock) sender).Foreground = System.Windows.Media.Brushes.Black;
        }

        private void OnLabelMouseLeave(object sender, MouseEventArgs e)
        {
            ((TextBlock) sender).Foreground = System.Windows.Media.Brushes.White;
        }

        private void OnLabelPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RaiseClicked();
        }

        private void RaiseClicked()
        {
            Clicked?.Invoke();
        }

        /// <summary>
        /// Only absolute addresses work here, since a relative or malformed string makes the Uri
        /// constructor throw UriFormatException.
        /// </summary>
        public void NavigateTo(string url)
        {
            eBrowser.Browser.Navigate(new Uri(url));
        }

        private void OnBrowserLoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            LoadCompleted?.Invoke(this, e);
        }
    }
}
