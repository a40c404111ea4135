/*
 * Wraps an embedded browser in a user control with a bindable title, a back text block and the
 * entry program's icon. Page loads from the inner browser are passed on as PageLoaded, and
 * releasing the back text raises Finished, so the host decides what going back means.
 */
using System;
using System.IO;
using System.Reflection;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

using Calmedor.Common.GUI.Controls;

namespace BrowserControls
{
    /// <summary>
    /// Interaction logic for BrowserView.xaml
    /// </summary>
    public partial class BrowserView : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so the title can be bound or styled from markup; no
        /// default value or change callback is given.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(BrowserView));

        public event Action Finished;

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public event LoadCompletedEventHandler PageLoaded;

        public ImageSource Icon
        {
            get
            {
                // Each read builds a new image: the entry assembly's module file name is handed to
                // ExtractAssociatedIcon, the icon becomes a bitmap, is saved as PNG into memory
                // and is decoded by BitmapFrame.
                var ico = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().ManifestModule.Name);
                if (ico == null) { return null; }
                using (var bitmap = ico.ToBitmap())
                {
                    var stream = new MemoryStream();
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    return BitmapFrame.Create(stream);
                }
            }
        }

        public BrowserView()
        {
            this.InitializeComponent();

            // Must follow InitializeComponent, since eBrowser is only set once the markup is
            // loaded.
            eBrowser.Browser.LoadCompleted += this.Browser_LoadCompleted;
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Forwards with this control as sender, so handlers see the view rather than the inner
            // browser.
            if (this.PageLoaded != null) { this.PageLoaded(this, e); }
        }

        /// <summary>
        /// Pressed look: the text turns black while the mouse is down.
        /// </summary>
        private void Back_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ((TextBlock)sender).Foreground = Brushes.Black;
        }

        /// <summary>
        /// Leaving the text resets it to white.
        /// </summary>
        private void Back_MouseLeave(object sender, MouseEventArgs e)
        {
            ((TextBlock)sender).Foreground = Brushes.White;
        }

        private void Back_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.Finished != null) { this.Finished(); }
        }

        public void NavigateTo(string html)
        {
            // The string must be an absolute URI; new Uri throws on null or relative text before
            // any navigation starts.
            this.eBrowser.Browser.Navigate(new Uri(html));
        }
    }
}
