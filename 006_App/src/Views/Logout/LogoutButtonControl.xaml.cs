/*
 * User control wrapping the logout button; it lazily yields suggestion items for the button, under
 * its localized menu name, and for whatever tab contains it.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using Calmedor.Common.GUI;
using Calmedor.Localization;

namespace Views.Logout
{
    public partial class LogoutButtonControl : UserControl, ISuggestionContainer
    {
        public LogoutButtonControl()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return new SuggestionItem(Calmedor.Localization.ResourceNames.Menu_LogoutButton.ToString(), this.btnLogout, null);
            // Yielded after the button entry, so consumers reading in order meet the button before
            // its tab.
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
