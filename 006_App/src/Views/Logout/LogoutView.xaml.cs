/*
 * User control that lazily yields two suggestion items in order: the logout button, then an item
 * built from this control.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Calmedor.Common.GUI;
using Calmedor.Localization;

namespace Views.Logout {
    public partial class LogoutView : UserControl, ISuggestionContainer {
        public LogoutView() { InitializeComponent(); }
        public IEnumerable<SuggestionItem> GetItems() {
            // Pairs the Menu_LogoutButton resource name, converted to a string, with btnLogout.
            yield return new SuggestionItem( ResourceNames.Menu_LogoutButton.ToString(), btnLogout );
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
