using System.Collections.Generic;
using System.Windows.Controls;
using oXdcDbT5UR6Ui5NMv0;
using b0FoJCQY5ijhhKNuqq;

namespace App.Panels
{
	/// <summary>
	/// Interaction logic for TrustedList.xaml
	/// </summary>
	public partial class PanelView : UserControl, IAppPage
	{
		public PanelView()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Deferred: each enumeration calls PVr8GCiYfJ again, yielding exactly one item for this
		/// view.
		/// </summary>
		public IEnumerable<AppItem> GetItems()
		{
			yield return AppItem.PVr8GCiYfJ(this);
		}
	}
}
