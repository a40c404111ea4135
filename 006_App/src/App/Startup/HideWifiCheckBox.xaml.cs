using System.Windows.Controls;

namespace App.Startup
{
	/// <summary>
	/// Interaction logic for HideWifiCheckBox.xaml
	/// </summary>

	public partial class StartupView : UserControl
	{
		public StartupView()
		{
			// Loads the layout only; unlike the list views, this implements no IAppPage.
			InitializeComponent();
		}
	}
}
