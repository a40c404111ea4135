using System.Windows.Controls;

namespace App.Views.Shell
{
	public partial class ShellView : UserControl
	{
	}
}
