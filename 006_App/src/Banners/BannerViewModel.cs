using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib.Commands;
using CommonLib.Win32.Api;
using EKYnsyrNR0D5UAClVJK;
using q2vrefYBRQygRctpnAK;
using u0AtRSfYqydPNiUbZTp;
using YS4pO0YW5p4uEc29K2C;

namespace Banners
{
    /// <summary>
    /// Permit handling images with asynchronous downloading
    /// and also flagging an error on download failure
    /// </summary>
    internal partial class BannerViewModel : ObservableBase, IBannerImage, IViewModelBase
    {
        private bool _downloadError;

        public BannerViewModel(string url)
        {
            var image = new BitmapImage();
            // Handlers are attached before BeginInit so that a download which finishes or fails
            // during initialization still raises them.
            image.DownloadFailed += OnImageSourceOnDownloadFailed;
            image.DownloadCompleted += OnImageSourceOnDownloadCompleted;
            image.BeginInit();
            // OnLoad reads the whole image into memory at load time, so the bitmap stays usable
            // once the stream is released.
            image.CacheOption = BitmapCacheOption.OnLoad;

            image.UriSource = new Uri(url);
            image.EndInit();
            ImageSource = image;
            // Closing takes no action here; the command exists so the view can bind to it.
            CommandClose = new RelayCommand(p => { });
            CommandOpenLink = new RelayCommand(p => new Jump(url).Execute());
        }

        /// <summary>
        /// On close image dialog (popup)
        /// </summary>
        public ICommand CommandClose { get; }

        /// <summary>
        /// On open image url in browser
        /// </summary>
        public ICommand CommandOpenLink { get; }

        /// <summary>
        /// Image source that is downloaded asynchronously
        /// </summary>
        public BitmapSource ImageSource { get; }

        /// <summary>
        /// Download error
        /// </summary>
        public bool DownloadError
        {
            get { return _downloadError; }
            private set { SetProperty(ref _downloadError, value); }
        }

        /// <summary>
        /// Error since image resource is most likely unreachable (server down etc.)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnImageSourceOnDownloadFailed(object sender, ExceptionEventArgs e)
        {
            DownloadError = true;
        }

        /// <summary>
        /// Once the image finished its download process without an error,
        /// the stored image is passed on to the message service.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnImageSourceOnDownloadCompleted(object sender, EventArgs e)
        {
            // DownloadCompleted can arrive while the source still reports IsDownloading; nothing
            // is sent until the download has actually ended.
            if (ImageSource.IsDownloading) return;
            // Once DownloadFailed has set DownloadError, the stored image is never sent.
            if (DownloadError) return;

            MessageService.Send(GetDataContextProvider().GetDataContext().Images["JS_POST_BODY_IMAGE"]);
        }
    }
}
