/*
 * Code-behind for a list view whose DataContext must be an IServerListVM; it passes keyboard and
 * mouse activity on list items to that view model. Up, Down and Return mark the item behind the
 * event as current through SetCurrent. Return and mouse presses then run CommandOpenCurrent. A
 * sort panel is toggled here, and a close command collapses it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Servers.Items;
using App.Servers;

namespace Sorting.Views
{
    /// <summary>
    /// Interaction logic for SortListView.xaml
    /// </summary>
    public partial class SortListView : UserControl
    {
        public SortListView()
        {
            InitializeComponent();

            Loaded += (s1, e1) =>
            {
                if (VM.OpenEditCustom)
                    VM.CommandOpenCurrent.Execute(null);
            };
        }

        /// <summary>
        /// The cast throws if DataContext is some other type.
        /// </summary>
        private IServerListVM VM => (IServerListVM)DataContext;

        private void TbSearch_Loaded(object sender, RoutedEventArgs e)
        {
            tbSearch.Focus();
        }

        private void NotifyPropertyChanged(object sender, RoutedEventArgs e)
        {
            Visibility vis;
            if (sortChangePanel.IsVisible)
                vis = Visibility.Collapsed;
            else
                vis = Visibility.Visible;
            // Only opening the panel copies the active sort mode into the temporary one, so
            // editing starts from the current setting.
            if (vis == Visibility.Visible)
                VM.SortModeTemp = VM.SortMode;
            sortChangePanel.Visibility = vis;
        }

        private void CmdClose_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            sortChangePanel.Visibility = Visibility.Collapsed;
        }

        private void viewLayer_KeyUp(object sender, KeyEventArgs e)
        {
            ListBoxItem old;
            ListBoxItem curr;

            Key k = e.Key;
            // Up and Down pass true to SetCurrent, while Return passes false and then opens the
            // item; other keys are ignored.
            if (k == Key.Down || k == Key.Up)
            {
                curr = sender as ListBoxItem;
            }
            else if (k == Key.Return)
            {
                old = sender as ListBoxItem;
                if (old != null)
                    VM.SetCurrent(old.DataContext as INamedItem, false);
                VM.CommandOpenCurrent.Execute(null);
                return;
            }
            else
            {
                return;
            }

            // The item is null when the sender is not a ListBoxItem.
            if (curr != null)
                VM.SetCurrent(curr.DataContext as INamedItem, true);
        }

        private void viewLayer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem old = sender as ListBoxItem;
            if (old != null)
                VM.SetCurrent(old.DataContext as INamedItem, false);
            VM.CommandOpenCurrent.Execute(null);
        }
    }
}
