/*
 * A modal confirmation window with a subtitle text block, an option check box and an OK button.
 * The constructor loads the window's markup. During loading, Connect takes each connection id and
 * either stores the text block and check box or attaches the button's Click to OkButton_Click.
 * Clicking OK sets DialogResult to true, which closes a window shown with ShowDialog and makes
 * that call return true.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Dialogs
{
    public class ConfirmDialog : Window, System.Windows.Markup.IComponentConnector
    {
        internal TextBlock tbSubTitle;
        internal CheckBox optionCheckBox;
        bool contentLoaded;
        public ConfirmDialog()
        {
            InitializeComponent();
        }
        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        #pragma warning disable 1591

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (contentLoaded) {
                return;
            }
            contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Calmedor;component/src/dialogs/confirmdialog.xaml", System.UriKind.Relative);

            #line 1 "ConfirmDialog.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Ids 1 and 2 store named elements and id 3 attaches the OK handler. Unknown ids only
            // set the loaded flag.
            switch (connectionId)
            {
            case 1:

            #line 33 "ConfirmDialog.xaml"
            this.tbSubTitle = ((System.Windows.Controls.TextBlock)(target));

            #line default
            #line hidden
            return;
            case 2:

            #line 43 "ConfirmDialog.xaml"
            this.optionCheckBox = ((System.Windows.Controls.CheckBox)(target));

            #line default
            #line hidden
            return;
            case 3:

            #line 61 "ConfirmDialog.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OkButton_Click);

            #line default
            #line hidden
            return;
            }
            this.contentLoaded = true;
        }
    }
}
