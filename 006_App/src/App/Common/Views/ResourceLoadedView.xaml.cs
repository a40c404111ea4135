/*
 * Code-behind for a user control whose only logic is loading its XAML markup when constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace App.Common.Views
{
    /// <summary>
    ///     Interaction logic for ResourceLoadedView.xaml
    /// </summary>
    public partial class ResourceLoadedView : UserControl
    {
        public ResourceLoadedView()
        {
            InitializeComponent();
        }
    }
}
