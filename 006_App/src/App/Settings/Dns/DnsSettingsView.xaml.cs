/*
 * Code-behind for a DNS settings control that loads its markup and, through ISuggestionContainer,
 * exposes seven of its named controls as suggestion items.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace App.Settings.Dns
{
    /// <summary>
    /// Interaction logic for DnsSettingsView.xaml
    /// </summary>
    public partial class DnsSettingsView : UserControl, ISuggestionContainer
    {
        public DnsSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// As an iterator, this builds each SuggestionItem only when the caller advances, always in
        /// the order below, and creates new instances on every enumeration.
        /// </summary>
        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return new SuggestionItem(tbPrimaryDNSServer);
            yield return new SuggestionItem(tbPrimaryDNSServerV6);
            yield return new SuggestionItem(tbSecondaryDNS);
            yield return new SuggestionItem(tbSecondaryDNSV6);
            yield return new SuggestionItem(chbUseCustomMTU);
            yield return new SuggestionItem(chbAllowSleepWhenVpnActive);
            yield return new SuggestionItem(tbBestLocationMode);
        }
    }
}
