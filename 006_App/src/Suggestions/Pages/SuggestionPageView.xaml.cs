/*
 * Code-behind for a user control that acts as a suggestion container, exposing the whole view as
 * one suggestion item.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

// ReSharper disable once CheckNamespace
namespace Suggestions.Pages
{
    /// <summary>
    /// Interaction logic for SuggestionPageView.xaml
    /// </summary>
    public partial class SuggestionPageView : UserControl, ISuggestionContainer
    {
        public SuggestionPageView()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            // Yields just one item, built from this view through FromParentTabItem.
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
