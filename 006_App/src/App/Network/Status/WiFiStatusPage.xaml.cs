/*
 * Code-behind for a user control that loads its XAML layout and acts as a suggestion container.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;


namespace App.Network.Status
{
	public partial class WiFiStatusPage : UserControl, ISuggestionContainer
	{
		public WiFiStatusPage()
		{
			InitializeComponent();
		}
		
		public IEnumerable<SuggestionItem> GetItems()
		{
			// Yields exactly one item from SuggestionItem.FromParentTabItem, called lazily on
			// first enumeration.
			yield return SuggestionItem.FromParentTabItem(this);
		}
	}
}
