/*
 * Code-behind for a XAML user control that supplies suggestions through ISuggestionContainer.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace App.Views.Network
{
	public partial class NetworkSuggestionsView : UserControl, ISuggestionContainer
	{
		public NetworkSuggestionsView()
		{
			InitializeComponent();
		}

		public IEnumerable<SuggestionItem> GetItems()
		{
			// The sequence always holds exactly one item, built from the parent tab item of this
			// control.
			yield return SuggestionItem.FromParentTabItem(this);
		}
	}
}
