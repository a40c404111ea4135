using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;

namespace Contact {
    public partial class ContactView : UserControl {
        #region Generated InitializeComponent
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        public void InitializeComponent() {
            if (!this._contentLoaded) {
                this._contentLoaded = true;
                System.Uri resourceLocator = new System.Uri(((string)(ResourceLoader.StringResources.GetString(42366))), System.UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }
        #endregion

        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        void IComponentConnector.Connect(int connectionId, object target) {
            if ((!this._contentLoaded)) {
                this._contentLoaded = true;
            }
        }
    }
}
