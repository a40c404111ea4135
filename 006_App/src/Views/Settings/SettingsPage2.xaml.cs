/*
 * Settings page whose GetItems lazily yields one suggestion item for each of seven controls: four
 * DNS text boxes, two check boxes and the best-location box, each with null as the second
 * argument.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using Calmedor.Common.GUI;
using System.Windows;
using Calmedor.Localization;

namespace Views.Settings
{
    public partial class SettingsPage2 : UserControl, ISuggestionContainer
    {
        public SettingsPage2()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            // Nothing is built until the caller enumerates, and each new enumeration creates fresh
            // SuggestionItem objects in this fixed order.
            yield return new SuggestionItem(this.tbPrimaryDNSServer, null);
            yield return new SuggestionItem(this.tbPrimaryDNSServerV6, null);
            yield return new SuggestionItem(this.tbSecondaryDNS, null);
            yield return new SuggestionItem(this.tbSecondaryDNSV6, null);
            yield return new SuggestionItem(this.chbUseCustomMTU, null);
            yield return new SuggestionItem(this.chbAllowSleepWhenVpnActive, null);
            yield return new SuggestionItem(this.tbBestLocationMode, null);
        }
    }
}
