/*
 * WPF user control whose code only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace StartupViews
{
  public partial class StartupView : UserControl
  {
    public StartupView() => this.InitializeComponent();
  }
}
