/*
 * Code-behind for a XAML user control that only loads its markup.
 */
using System.Windows.Controls;

namespace App.Views.Loading
{
	public partial class LoadingView : UserControl
	{
		public LoadingView()
		{
			InitializeComponent();
		}
	}
}
