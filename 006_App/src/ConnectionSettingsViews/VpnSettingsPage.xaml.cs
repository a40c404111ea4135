/*
 * A VPN settings page that offers its input controls as suggestion items, each paired with the
 * text of the section header it sits under, so a suggestion container can list them.
 */
using ConnectionSettingsViews;
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ConnectionSettingsViews
{
	public partial class VpnSettingsPage : UserControl, ISuggestionContainer
	{
		public VpnSettingsPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The items are produced lazily, so each header's Text is read when that item is
		/// enumerated. A header changed after the call but before enumeration shows its current
		/// text.
		/// </summary>
		public IEnumerable<SuggestionItem> GetItems()
		{
			yield return new SuggestionItem(chbDisableStealthMode, tbIKEv2Header.Text);
			yield return new SuggestionItem(chbIKEv2_UseCustomPorts, tbIKEv2Header.Text);
			yield return new SuggestionItem(tbIKEv2_SAPort, tbIKEv2Header.Text);
			yield return new SuggestionItem(tbIKEv2_IPSecSAPort, tbIKEv2Header.Text);
			yield return new SuggestionItem(tbOpenVPNAdapter, tbOpenVPNHeader.Text);
			yield return new SuggestionItem(tbOpenVPNProtocol, tbOpenVPNHeader.Text);
			yield return new SuggestionItem(chbOpenVPNChooseRandomPort, tbOpenVPNHeader.Text);
			yield return new SuggestionItem(chbSoftEtherVPN_DisableUdpAcceleration, tbSoftEtherVPNHeader.Text);
			yield return new SuggestionItem(tbSoftEtherVPN_MaxConnection, tbSoftEtherVPNHeader.Text);
			yield return new SuggestionItem(SoftEtherVPN_AdditionalConnectionInterval, tbSoftEtherVPNHeader.Text);
			yield return new SuggestionItem(chbSoftEtherVPN_HalfConnection, tbSoftEtherVPNHeader.Text);
			// The server IP version control is grouped under the general header rather than under
			// a protocol section.
			yield return new SuggestionItem(tbServerIpVersion, tbGeneralHeader.Text);
		}
	}
}
