/*
 * Supplies suggestion entries for a logout panel: GetItems lazily yields an entry for the logout
 * button, then one from SuggestionItem.FromParentTabItem for this control.
 */
using Calmedor.Common.GUI;
using Calmedor.Localization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace App.Logout
{
    /// <summary>
    /// Interaction logic for LogoutSuggestionPanel.xaml
    /// </summary>
    public partial class LogoutSuggestionPanel : UserControl, ISuggestionContainer
    {
        public LogoutSuggestionPanel()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            // Entries are created anew each time the sequence is enumerated, always in this order.
            yield return new SuggestionItem(ResourceNames.Menu_LogoutButton.ToString(), btnLogout);
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
