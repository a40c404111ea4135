using System.Windows;
using System.Windows.Controls;


/// <summary>
/// LoadingView
/// </summary>
public partial class LoadingView : System.Windows.Controls.UserControl {
    
    public LoadingView() {
        InitializeComponent();
    }
}
