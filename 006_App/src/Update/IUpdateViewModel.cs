/*
 * Update view contract that extends IClosableViewModel with close and open-link commands, an image
 * and a download-error flag.
 */
namespace Update {
    using sCRbVwrm4U8YnaP8oWx;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;

    public interface IUpdateViewModel : IClosableViewModel {
        ICommand CommandClose { get; }
        ICommand CommandOpenLink { get; }
        BitmapSource ImageSource { get; }
        bool DownloadError { get; }
    }
}
