/*
 * Code-behind for a panel that, once its XAML controls are built, offers four check boxes and one
 * text box as SuggestionItem entries through ISuggestionContainer.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace KillSwitchOptions {
	public partial class KillSwitchPanel: ISuggestionContainer {
		public KillSwitchPanel() {
			InitializeComponent();
		}

		/// <summary>
		/// A lazy iterator, so each enumeration creates new SuggestionItem wrappers in this fixed
		/// order.
		/// </summary>
		public IEnumerable<SuggestionItem> GetItems() {
			yield return new SuggestionItem(chbBindInternetToVPN);
			yield return new SuggestionItem(chbLimitConnectionToVPN);
			yield return new SuggestionItem(chbReconnectIfConnectionDrops);
			yield return new SuggestionItem(chbAvoidDnsLeaks);
			yield return new SuggestionItem(tbKillSwitchWhitelist);
		}
	}
}
