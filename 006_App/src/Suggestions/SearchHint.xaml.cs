/*
 * A user control that serves as a suggestion container and produces one item from its host tab.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace Suggestions
{
    public partial class TabSuggestionView : UserControl, ISuggestionContainer
    {
        public TabSuggestionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Because this is an iterator, the item is built only when the sequence is enumerated, and
        /// again on each enumeration.
        /// </summary>
        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
