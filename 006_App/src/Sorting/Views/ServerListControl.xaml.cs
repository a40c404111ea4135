using System.Windows.Controls;

namespace Sorting.Views;

/// <summary>
/// Interaction logic for ServerListControl.xaml
/// </summary>
public partial class ServerListControl : UserControl
{
	/// <summary>
	/// Countries list view user control constructor
	/// </summary>
	public ServerListControl()
	{
		// Loads the two sort captions, by country name and by ping, defined in the markup.
		InitializeComponent();
	}
}
