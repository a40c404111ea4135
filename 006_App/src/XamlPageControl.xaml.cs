using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Interaction logic for XamlPageControl.xaml
/// </summary>
public partial class XamlPageControl : UserControl
{
	public XamlPageControl()
	{
		// Loads an empty grid from the markup.
		InitializeComponent();
	}
}
