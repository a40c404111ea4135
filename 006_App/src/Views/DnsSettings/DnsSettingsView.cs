/*
 * A settings view that exposes seven of its named markup controls as suggestion items through the
 * suggestion container interface.
 */
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Views.DnsSettings
{
    /// <summary>
    /// Interaction logic for DnsSettingsView.xaml
    /// </summary>
    public partial class DnsSettingsView : UserControl, ISuggestionContainer
    {
        public DnsSettingsView()
        {
            // InitializeComponent assigns the named fields such as tbPrimaryDNSServer that
            // GetItems reads, so it has to run first.
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            // Items are yielded lazily in this fixed order, each pairing a control with a null
            // second argument.
            yield return new SuggestionItem(tbPrimaryDNSServer, null);
            yield return new SuggestionItem(tbPrimaryDNSServerV6, null);
            yield return new SuggestionItem(tbSecondaryDNS, null);
            yield return new SuggestionItem(tbSecondaryDNSV6, null);
            yield return new SuggestionItem(chbUseCustomMTU, null);
            yield return new SuggestionItem(chbAllowSleepWhenVpnActive, null);
            yield return new SuggestionItem(tbBestLocationMode, null);
        }
    }
}
