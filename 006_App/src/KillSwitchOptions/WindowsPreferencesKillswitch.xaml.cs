using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace KillSwitchOptions {
	public partial class KillSwitchPanel: ISuggestionContainer {
		public KillSwitchPanel() {
			InitializeComponent();
		}

		/// <summary>
		/// Lists the four check boxes and the whitelist note for the settings search, in the order
		/// they sit on the panel.
		/// </summary>
		public IEnumerable<SuggestionItem> GetItems() {
			yield return new SuggestionItem((ContentControl) chbBindInternetToVPN);
			yield return new SuggestionItem((ContentControl) chbLimitConnectionToVPN);
			yield return new SuggestionItem((ContentControl) chbReconnectIfConnectionDrops);
			yield return new SuggestionItem((ContentControl) chbAvoidDnsLeaks);
			yield return new SuggestionItem(tbKillSwitchWhitelist);
		}
	}
}
