/*
 * Supplies one suggestion entry for this panel: GetItems lazily yields the result of
 * SuggestionItem.FromParentTabItem for this control, created anew on each enumeration.
 */
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows.Controls;

namespace App.Suggestions
{
    /// <summary>
    /// Interaction logic for SuggestionPanel.xaml
    /// </summary>
    public partial class SuggestionPanel : UserControl, ISuggestionContainer
    {
        public SuggestionPanel()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
