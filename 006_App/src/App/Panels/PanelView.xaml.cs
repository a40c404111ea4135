using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace App.Panels
{
	/// <summary>
	/// Interaction logic for PanelView.xaml
	/// </summary>
	public partial class PanelView : UserControl, ISuggestionContainer
	{
		public PanelView()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Deferred: each enumeration calls FromParentTabItem again, yielding exactly one item for
		/// this view.
		/// </summary>
		public IEnumerable<SuggestionItem> GetItems()
		{
			yield return SuggestionItem.FromParentTabItem(this);
		}
	}
}
