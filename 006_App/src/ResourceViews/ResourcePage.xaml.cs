/*
 * A resource page whose constructor only loads its XAML-defined layout.
 */
using ResourceViews;
using System.Windows;
using System.Windows.Controls;

namespace ResourceViews
{
	public partial class ResourcePage : UserControl
	{
		public ResourcePage()
		{
			InitializeComponent();
		}
	}
}
