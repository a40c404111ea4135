using System.Windows.Controls;

/// <summary>
/// Interaction logic for LoadablePageControl.xaml
/// </summary>
public partial class LoadablePageControl : UserControl
{
    /// <summary>
    /// Markup declares no content, so this control renders empty unless a caller supplies content.
    /// </summary>
    public LoadablePageControl()
    {
        InitializeComponent();
    }
}
