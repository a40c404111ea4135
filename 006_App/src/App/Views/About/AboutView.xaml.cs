using System.Windows.Controls;

namespace App.Views.About
{
	/// <summary>
	/// Interaction logic for AboutView.xaml
	/// </summary>
	public sealed partial class AboutView : UserControl
	{
		/// <summary>
		/// About view with no code-behind logic beyond loading its XAML.
		/// </summary>
		public AboutView()
		{
			InitializeComponent();
		}
	}
}
