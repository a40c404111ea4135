/*
 * Handles input for a search list whose DataContext is a SearchViewModel. Return or a mouse press
 * on a list item makes it current and runs the open command; Up and Down only change the current
 * item. Clicking the sort label toggles a sort panel, which the clear command hides. On load, the
 * edit-custom flag opens the current item at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calmedor.Common.GUI.Controls;
using Calmedor.Localization;
using Control = System.Windows.Controls.Control;

/// <summary>
/// Interaction logic for Server.serverlist.xaml
/// </summary>
public partial class SearchListControl : UserControl
{
    public SearchListControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// A DataContext of another type makes this cast throw; a null one fails at the first member
    /// access.
    /// </summary>
    private SearchViewModel ViewModel => (SearchViewModel)DataContext;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel.OpenEditCustom)
            ViewModel.CommandOpenCurrent.Execute(null);
    }

    private void EventSetter_OnHandler(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            ListBoxItem item = sender as ListBoxItem;
            if (item != null)
                ViewModel.SetCurrent(item.DataContext as SearchItem, false);
            // Runs even when the sender is not a ListBoxItem, so it opens whatever is already
            // current.
            ViewModel.CommandOpenCurrent.Execute(null);
        }
        else if (e.Key == Key.Up || e.Key == Key.Down)
        {
            ListBoxItem item = sender as ListBoxItem;
            if (item != null)
                ViewModel.SetCurrent(item.DataContext as SearchItem, true);
        }
    }

    private void EventSetter_OnHandlerDown(object sender, MouseButtonEventArgs e)
    {
        ListBoxItem item = sender as ListBoxItem;
        if (item != null)
            ViewModel.SetCurrent(item.DataContext as SearchItem, false);
        ViewModel.CommandOpenCurrent.Execute(null);
    }

    private void CommandBindingExecutedClear(object sender, ExecutedRoutedEventArgs e)
    {
        sortChangePanel.Visibility = Visibility.Collapsed;
    }

    private void tbSortBy_OnMouseLeftButtonUp(object sender, RoutedEventArgs e)
    {
        bool isVisible = sortChangePanel.IsVisible;
        // The temporary sort mode is seeded only when the panel opens, so each opening starts from
        // the active mode.
        if (!isVisible)
            ViewModel.SortModeTemp = ViewModel.SortMode;
        sortChangePanel.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Server_Loaded(object sender, RoutedEventArgs e)
    {
        tbSearch.Focus();
    }
}
