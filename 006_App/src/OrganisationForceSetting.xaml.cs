/*
 * A user control whose only suggestion item is built from the tab item that contains it.
 */
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

public partial class TicketFormView : UserControl, ISuggestionContainer
{
	public TicketFormView()
	{
		InitializeComponent();
	}

	public IEnumerable<SuggestionItem> GetItems()
	{
		yield return SuggestionItem.FromParentTabItem(this);
	}
}
