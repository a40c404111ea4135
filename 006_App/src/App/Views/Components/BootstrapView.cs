/*
 * Code-behind for a XAML user control that only loads its markup.
 */
using System.Windows.Controls;

namespace App.Views.Components
{
	public partial class BootstrapView : UserControl
	{
		public BootstrapView()
		{
			InitializeComponent();
		}
	}
}
