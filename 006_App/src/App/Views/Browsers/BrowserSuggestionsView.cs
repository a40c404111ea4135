/*
 * Code-behind for a XAML user control that supplies suggestions through ISuggestionContainer.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace App.Views.Browsers
{
	public partial class BrowserSuggestionsView : UserControl, ISuggestionContainer
	{
		public BrowserSuggestionsView()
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
