/*
 * Lets a WebBrowser's address be bound: each new Source value is forwarded to the inner browser.
 * Outside design mode, the constructor initializes the browser through a helper and listens for
 * completed loads. After each load, the document's url decides whether the page or failureText is
 * shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calmedor.Common.GUI.Controls
{
	public partial class EmbeddedBrowser
	{
		//HACK: functions around binding a property to a WebBrowser control

		public static readonly DependencyProperty SourceProperty =
			DependencyProperty.Register("Source", typeof(System.Uri), typeof(EmbeddedBrowser), new PropertyMetadata(null, (o, args) =>
			{
				((EmbeddedBrowser)o).Browser.Source = (System.Uri)args.NewValue;
			}
			));

		public System.Uri Source
		{
			get => (System.Uri)GetValue(SourceProperty);
			set => SetValue(SourceProperty, value);
		}

		public EmbeddedBrowser()
		{
			InitializeComponent();
			// designer doesn't support custom controls with custom logic
			if (DesignModeDetector.IsDesignMode)
				return;

			WebBrowserHelper.Initialize(Browser);
			Browser.LoadCompleted += OnLoadCompleted;
		}

		private void OnLoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			var doc = Browser.Document;
			dynamic winDocument = doc;
			// The document is read through dynamic, so url is resolved at run time; a non-string
			// result becomes null and the visibility stays unchanged.
			var currentLocation = winDocument.url as string;

			if (currentLocation != null)
			{
				// An address beginning with res: is treated as a failed load.
				if (currentLocation.StartsWith("res:"))
				{
					Browser.Visibility = Visibility.Collapsed;
					failureText.Visibility = Visibility.Visible;
				}
				else
				{
					Browser.Visibility = Visibility.Visible;
					failureText.Visibility = Visibility.Collapsed;
				}
			}

			// The ring is hidden after every completed load, even when url was null.
			progressRing.Visibility = Visibility.Collapsed;
		}
	}
}
