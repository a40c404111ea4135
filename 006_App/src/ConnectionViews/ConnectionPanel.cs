/*
 * A WPF user control that loads its XAML markup from a relative component resource via
 * Application.LoadComponent; the contentLoaded flag makes repeat InitializeComponent calls return
 * without reloading.
 */
namespace ConnectionViews
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    public class ConnectionPanel : UserControl, IComponentConnector
    {
        private bool contentLoaded;

        public ConnectionPanel()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
            {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri("/NativeExe;component/dialog/myauthdialog.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [EditorBrowsable(EditorBrowsableState.Never), DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Only marks the markup as loaded; connectionId and target are ignored, so no named
            // elements are wired to fields.
            this.contentLoaded = true;
        }
    }
}
