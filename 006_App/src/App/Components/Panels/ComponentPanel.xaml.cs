/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace App.Components.Panels
{
	public partial class ComponentPanel : UserControl
	{
		public ComponentPanel()
		{
			InitializeComponent();
		}
	}
}
