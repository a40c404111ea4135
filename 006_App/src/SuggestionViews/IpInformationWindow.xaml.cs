/*
 * User control that, as a suggestion container, yields one item that
 * SuggestionItem.FromParentTabItem builds from this control.
 */
using Calmedor.Common;
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace SuggestionViews
{
    /// <summary>
    /// Logika interakcji dla klasy IpInformationWindow.xaml
    /// </summary>
    public partial class IpInformationWindow : UserControl, ISuggestionContainer, IComponentConnector
    {
        public IpInformationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Written as an iterator, so the item is built only when the sequence is enumerated, and
        /// built again on each enumeration.
        /// </summary>
        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
