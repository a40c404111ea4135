/*
 * A user control whose code-behind only loads its markup and, as a suggestion container, yields
 * one suggestion item made from itself.
 */
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SplitTunneling
{
    /// <summary>
    /// Interaction logic for AppRules.xaml
    /// </summary>
    public partial class AppRules : UserControl, ISuggestionContainer
    {

        public AppRules()
        {
            InitializeComponent();
        }
        public IEnumerable<SuggestionItem> GetItems()
        {
            // The iterator is lazy, so FromParentTabItem runs only when a caller enumerates the
            // result.
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
