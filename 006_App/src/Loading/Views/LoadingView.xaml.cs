using System.Windows.Controls;

namespace Loading.Views
{
    /// <summary>
    ///     Interaction logic for LoadingView.xaml
    /// </summary>
    public partial class LoadingView : UserControl
    {
        /// <summary>
        /// Builds the loading view; it holds no logic of its own.
        /// </summary>
        public LoadingView() { InitializeComponent(); }
    }
}
