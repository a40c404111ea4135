/*
 * Code-behind for a WPF user control that, as a suggestion container, yields exactly one item
 * built by SuggestionItem.FromParentTabItem from this control.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace SuggestionUi
{
    public partial class SuggestionView : UserControl, ISuggestionContainer
    {
        public SuggestionView()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
