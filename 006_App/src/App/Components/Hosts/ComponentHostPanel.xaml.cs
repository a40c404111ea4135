/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace App.Components.Hosts
{
	public partial class ComponentHostPanel : UserControl
	{
		public ComponentHostPanel()
		{
			InitializeComponent();
		}
	}
}
