/*
 * A banner view model that shows an image loaded from an address in the model's resources and
 * offers a close command and an open-link command. The constructor builds the bitmap, subscribes
 * to its DownloadFailed event and wraps DoOpenLink in a relay command. A failed download sets
 * DownloadError, which the link command checks before opening the browser.
 */
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Banners
{
    internal class DownloadBanner : ViewModelBase, INotifyChanged, ICloseable
    {
        private bool _downloadError;
        private readonly ICommand _commandClose;
        private readonly ICommand _commandOpenLink;
        private readonly BitmapSource _imageSource;

        public DownloadBanner(SimpleDialogViewModel simpleDialogViewModel, ICommand commandClose, AppHost clientWindow)
            : base(simpleDialogViewModel, clientWindow)
        {
            // The address comes from the resources Images table, and DoOpenLink reads the same
            // key, so the link opens the image's own address.
            _imageSource = new BitmapImage(new System.Uri(GetModel().GetResources().Images["EN-gif.gif"]));
            ImageSource.DownloadFailed += ImageSourceDownloadFailed;
            _commandOpenLink = new RelayCommand(DoOpenLink, null);
            _commandClose = commandClose;
        }

        public ICommand CommandClose
        {
            get { return _commandClose; }
        }

        public ICommand CommandOpenLink
        {
            get { return _commandOpenLink; }
        }

        public BitmapSource ImageSource
        {
            get { return _imageSource; }
        }

        public bool DownloadError
        {
            get { return _downloadError; }
            // SetProperty raises change notification, so bound views see a failed download.
            private set { SetProperty(ref _downloadError, value); }
        }

        private void ImageSourceDownloadFailed(object oSender, ExceptionEventArgs oArgs)
        {
            DownloadError = true;
        }

        private void DoOpenLink(object commandParameter)
        {
            // Clicks do nothing while the image is still loading or after its download failed.
            if (ImageSource.IsDownloading)
                return;

            if (!DownloadError)
                BrowserLauncher.OpenUrl(GetModel().GetResources().Images["EN-gif.gif"]);
        }
    }
}
