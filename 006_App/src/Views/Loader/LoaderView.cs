using System.Windows;
using System.Windows.Controls;

namespace Views.Loader
{
    /// <summary>
    /// Interaction logic for LoaderView.xaml
    /// </summary>
    public partial class LoaderView : UserControl
    {
        /// <summary>
        /// No search entries come from this view because it does not implement
        /// ISuggestionContainer.
        /// </summary>
        public LoaderView()
        {
            // Loads the markup, which holds only an empty Grid.
            InitializeComponent();
        }
    }
}
