/*
 * Shows an image attached to a message and lets the user open a related link. The image starts
 * loading from a URL in the channel payload as soon as the item is constructed. A failed download
 * sets DownloadError, which the link command checks together with IsDownloading before it opens a
 * second URL from the payload. Closing goes through a command supplied by the caller.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Commands;
using App.Logging.Entries;
using App.Messages;
using App.Navigation.Context;
using Calmedor.GUI.Core;
using StringResources = ResourceLoader.StringResources;

namespace Messages.Images
{
	class ImagePreviewItem : Messages.Items.MessageItemBase, IMessageDialogViewModel, Notifications.INotificationItem
	{
		bool downloadError;
		readonly ICommand closeCommand;
		readonly ICommand openLinkCommand;
		readonly BitmapSource imageSource;

		public ImagePreviewItem(ExpiringMessage message, ICommand close,
				IClientServices services) : base(message, services)
		{
			// new Uri throws when the payload value is null or not an absolute URI, so
			// construction fails for such messages.
			imageSource = new
					BitmapImage(
							new
									Uri(GetMessage().GetChannel()
											.Payload[StringResources.GetString(9942)]));
			// The handler is attached right after creation so that a failure during loading still
			// sets DownloadError.
			ImageSource.DownloadFailed += OnDownloadFailed;
			openLinkCommand = new
					RelayCommand(OnOpenLink, null);
			closeCommand = close;
		}

		public ICommand CommandClose
		{
			get
			{
				return closeCommand;
			}
		}

		public ICommand CommandOpenLink
		{
			get
			{
				return openLinkCommand;
			}
		}

		public BitmapSource ImageSource
		{
			get
			{
				return imageSource;
			}
		}

		public bool DownloadError
		{
			get
			{
				return downloadError;
			}
			private set
			{
				base.SetProperty(ref downloadError, value,
						StringResources.GetString(9970), null);
			}
		}

		void OnDownloadFailed(object sender, ExceptionEventArgs e)
		{
			DownloadError = true;
		}

		/// <summary>
		/// Does nothing while the image is still loading or after it failed. The opened URL comes
		/// from a different payload key than the image URL.
		/// </summary>
		void OnOpenLink(object parameter)
		{
			if(ImageSource.IsDownloading)
				return;
			if(DownloadError)
				return;
			SafeUrlOpener.TryOpenUrl(GetMessage().GetChannel()
					.Payload[StringResources.GetString(10000)]);
		}
	}
}
