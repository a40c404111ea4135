/*
 * Code-behind for a user control that acts as a suggestion container, offering four of its named
 * controls as suggestion items; callers enumerate GetItems to obtain them.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace Suggestions.Vpn
{
    /// <summary>
    /// Interaction logic for VpnSuggestionView.xaml
    /// </summary>
    public partial class VpnSuggestionView : UserControl, ISuggestionContainer
    {
        public VpnSuggestionView()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            // Items are yielded lazily in this order, each wrapping one control declared in the
            // XAML.
            yield return new SuggestionItem(
                chbBindInternetToVPN);
            yield return new SuggestionItem(
                chbLimitConnectionToVPN);
            yield return new SuggestionItem(
                chbReconnectIfConnectionDrops);
            yield return new SuggestionItem(
                tbKillSwitchWhitelist);
        }
    }
}
