/*
 * Options view with three radio buttons. Left mouse-down on an option's area checks its button,
 * and the buttons' TextBlock labels are exposed as suggestion items.
 */
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace App.Views.Options
{
    /// <summary>
    /// Interaction logic for VpnOptionsView.xaml
    /// </summary>
    public partial class VpnOptionsView : UserControl, ISuggestionContainer
    {
        public VpnOptionsView()
        {
            InitializeComponent();
        }
        void OnDisableStealthGuardMouseDown(object sender, MouseButtonEventArgs e)
        {
            HandleRadioButtonClick(e, rbDisableStealthGuard);
        }

        void OnLimitAllConnectionsToVpnMouseDown(object sender, MouseButtonEventArgs e)
        {
            HandleRadioButtonClick(e, rbLimitAllConnectionsToVpn);
        }

        void OnLimitAppsToVpnMouseDown(object sender, MouseButtonEventArgs e)
        {
            HandleRadioButtonClick(e, rbLimitAppsToVpn);
        }

        /// <summary>
        /// Other mouse buttons are ignored. The button is only set to checked, so clicking an
        /// already checked option never unchecks it.
        /// </summary>
        static void HandleRadioButtonClick(MouseButtonEventArgs e, ToggleButton tb)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            bool? isChecked = tb.IsChecked;
            if (!isChecked.GetValueOrDefault(false))
                tb.IsChecked = true;
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            // Each radio button's Content must be a TextBlock, or the cast throws when the
            // sequence is enumerated. Items come out in declaration order with null as the second
            // argument.
            yield return new SuggestionItem((TextBlock)rbDisableStealthGuard.Content, null);
            yield return new SuggestionItem((TextBlock)rbLimitAllConnectionsToVpn.Content, null);
            yield return new SuggestionItem((TextBlock)rbLimitAppsToVpn.Content, null);
        }
    }
}
