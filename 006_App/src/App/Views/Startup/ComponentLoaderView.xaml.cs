using System.Windows.Controls;

namespace App.Views.Startup
{
	/// <summary>
	/// Interaction logic for ComponentLoaderView.xaml
	/// </summary>
	public partial class ComponentLoaderView : UserControl
	{
		/// <summary>
		/// Loader view with no code-behind logic; only the generated InitializeComponent runs.
		/// </summary>
		public ComponentLoaderView()
		{
			this.InitializeComponent();
			return;
		}
	}
}
