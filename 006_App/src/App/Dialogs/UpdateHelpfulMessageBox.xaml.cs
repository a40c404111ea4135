/*
 * Error dialog window: clicking OK closes it with a true result, and a failed hyperlink navigation
 * is marked handled and logged as a warning.
 */
using System.Windows;
using System.Windows.Controls;
using Calmedor.Common.Logging;
using Calmedor.Common.Localization;
using System.Windows.Navigation;

namespace App.Dialogs
{
	public partial class ErrorDialog : Window
	{
		private readonly ILogger logger;

		public ErrorDialog(ILogger logger, HelpfulMessageType messageType)
		{
			InitializeComponent();

			this.logger = logger;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes the window, and ShowDialog returns true.
			DialogResult = true;
		}

		private void Hyperlink_RequestNavigate(object sender, NavigationFailedEventArgs e)
		{
			e.Handled = true;
			logger.Warn(string.Format(Strings.CouldNotNavigateToURL, e.Uri));
		}
	}
}
