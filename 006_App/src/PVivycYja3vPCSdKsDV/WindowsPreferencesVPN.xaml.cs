/*
 * Code-behind for a preferences view with three toggle buttons, whose text content is offered as
 * SuggestionItem entries. The mouse-down handlers for these buttons all pass the event to
 * CycleToggleButton. That method ignores anything other than the left button and can only set a
 * button to checked, never clear it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Calmedor.Common.GUI;

namespace PVivycYja3vPCSdKsDV {
	public partial class WindowsPreferencesVPN: ISuggestionContainer {
		public WindowsPreferencesVPN() {
			InitializeComponent();
		}

		public IEnumerable<SuggestionItem> GetItems() {
			// The cast assumes each button's Content is a TextBlock, and any other content throws
			// InvalidCastException.
			yield return new SuggestionItem((TextBlock) rbDisableStealthGuard.Content);
			yield return new SuggestionItem((TextBlock) rbLimitAllConnectionsToVpn.Content);
			yield return new SuggestionItem((TextBlock) rbLimitAppsToVpn.Content);
		}

		private void rbDisableStealthGuard_OnMouseDown(object sender, MouseButtonEventArgs e) {
			CycleToggleButton(e, rbDisableStealthGuard);
		}

		private void rbLimitAllConnectionsToVpn_OnMouseDown(object sender, MouseButtonEventArgs e) {
			CycleToggleButton(e, rbLimitAllConnectionsToVpn);
		}

		private void rbLimitAppsToVpn_OnMouseDown(object sender, MouseButtonEventArgs e) {
			CycleToggleButton(e, rbLimitAppsToVpn);
		}

		private static void CycleToggleButton(MouseButtonEventArgs e, object tb) {
			if (e.ChangedButton != MouseButton.Left)
				return;

			var tbValue = ((ToggleButton) tb).IsChecked;
			// A null or false value becomes true, and a button that is already checked stays
			// checked.
			if (!tbValue.GetValueOrDefault())
				((ToggleButton) tb).IsChecked = true;
		}
	}
}
