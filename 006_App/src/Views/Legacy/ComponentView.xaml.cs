/*
 * Code-behind for a XAML user control that only loads its markup.
 */
using System.Windows.Controls;

namespace Views.Legacy;

public partial class ComponentView : UserControl
{
	public ComponentView()
	{
		InitializeComponent();
	}
}
