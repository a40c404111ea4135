/*
 * A user control with a Title string stored as a dependency property, so XAML can bind to it or
 * style it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Presentation5;


namespace Presentation5 {
    public partial class MainView  : System.Windows.Controls.UserControl 
    {
        /// <summary>
        /// Registered without metadata, so Title defaults to null and a change runs no callback.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(String)
        , typeof(MainView));

        public MainView()
        {
            InitializeComponent();
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    }


}
