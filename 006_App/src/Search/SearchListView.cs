/*
 * Code-behind for a list view with a search box and a sort panel that a button opens and closes.
 */
namespace Search
{
    public partial class SearchListView : System.Windows.Controls.UserControl
    {
        public SearchListView()
        {
            this.InitializeComponent();
        }

        private void OnListBoxLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.tbSearch.xWG9BXmWOX();
        }

        private void OnSortButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The DataContext must be a ListItemModel or the cast throws; closing stores
            // Hira4ORsfb's result in SortModeTemp.
            if (this.sortChangePanel.IsVisible)
            {
                ((ListItemModel)this.DataContext).SortModeTemp = ((ListItemModel)this.DataContext).Hira4ORsfb();
                this.sortChangePanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.sortChangePanel.Visibility = System.Windows.Visibility.Visible;
            }
        }
    }
}
