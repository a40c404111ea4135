/*
 * A WPF user control with three radio buttons. Their mouse-down handlers all pass the event to one
 * shared helper, which checks the clicked button on a left click. The control also acts as a
 * suggestion source, yielding one item for each radio button, built from that button's text.
 */
using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

/// <summary>
/// Interaction logic for FrmSettingsSplitTunnelAndAppGuard.xaml
/// </summary>
public partial class VpnOptionsView : UserControl, ISuggestionContainer
{
    #region Constructor
    public VpnOptionsView()
    {
        InitializeComponent();
    }
    #endregion

    #region Event Handlers
    private void RbDisableStealthGuardMouseDown(object sender, MouseButtonEventArgs e) => ManageRadioButtonsClicks(e, rbDisableStealthGuard);

    private void RbLimitAllConnectionsToVpnMouseDown(object sender, MouseButtonEventArgs e) => ManageRadioButtonsClicks(e, rbLimitAllConnectionsToVpn);

    private void RbLimitAppsToVpnMouseDown(object sender, MouseButtonEventArgs e) => ManageRadioButtonsClicks(e, rbLimitAppsToVpn);
    #endregion

    /// <summary>
    /// The first parameter receives the MouseButtonEventArgs, not the sender, and rb must be a
    /// ToggleButton or the cast throws. A null IsChecked counts as unchecked, so only a left click
    /// on an unchecked button sets it.
    /// </summary>
    private static void ManageRadioButtonsClicks(object sender, object rb)
    {
        var MouseButtonEvent = ((MouseButtonEventArgs)sender);
        if (MouseButtonEvent.ChangedButton == MouseButton.Left && !((ToggleButton)rb).IsChecked.GetValueOrDefault())
        {
            ((ToggleButton)rb).IsChecked = true;
        }
    }

    public IEnumerable<SuggestionItem> GetItems()
    {
        // Each Content must be a TextBlock, or the cast throws once enumeration reaches that item.
        yield return new SuggestionItem((TextBlock)rbDisableStealthGuard.Content, null);
        yield return new SuggestionItem((TextBlock)rbLimitAllConnectionsToVpn.Content, null);
        yield return new SuggestionItem((TextBlock)rbLimitAppsToVpn.Content, null);
    }
}
