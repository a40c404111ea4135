/*
 * User control whose Title text is a WPF dependency property, so it can be bound, styled or
 * animated from XAML, while the constructor loads the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MainWindows
{
    /// <summary>
    /// MainWindow2.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow2 : UserControl
    {
        /// <summary>
        /// Registered without metadata, so Title defaults to null until set.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(MainWindow2));

        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get { return (string)this.GetValue(TitleProperty); } set { this.SetValue(TitleProperty, value); } }

        public MainWindow2()
        {
            this.InitializeComponent();
        }
    }
}
