using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Calmedor.GUI.Core;
using Messages.Formatted;

namespace WebBrowserHost
{
	/// <summary>
	/// Shows the HTML text of the message in its data context. Links are opened outside of the control.
	/// </summary>
	public partial class BrowserControl : UserControl
	{
		public BrowserControl()
		{
			InitializeComponent();
		}

		// Every navigation to a URI is canceled and the URI is opened externally.
		private void OnNavigating(object sender, NavigatingCancelEventArgs e)
		{
			// Only navigations with a URI are redirected; the initial NavigateToString load has a
			// null URI and must be allowed, or the HTML would never show.
			if (e.Uri != null)
			{
				SafeUrlOpener.OpenUrl(e.Uri);
				e.Cancel = true;
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// The data context must be a BbCodeMessageItem; any other type throws here.
			string html = ((BbCodeMessageItem)DataContext).GetHtmlText();
			// With null or empty HTML the browser is left blank rather than navigated.
			if (string.IsNullOrEmpty(html))
			{
				return;
			}
			((WebBrowser)sender).NavigateToString(html);
		}
	}
}
