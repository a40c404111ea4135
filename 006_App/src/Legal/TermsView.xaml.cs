using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;

namespace Legal {
    public partial class TermsView : UserControl {
        #region Generated InitializeComponent
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        public void InitializeComponent() {
            if (!this._contentLoaded) {
                this._contentLoaded = true;
                System.Uri resourceLocator = new System.Uri(((string)(ResourceLoader.StringResources.GetString(42198))), System.UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }
        #endregion

        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        void IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId) {
                case 1:
                    this.Grid = ((System.Windows.Controls.Grid)(target));
                    return;
                case 2:
                    this.Border1 = ((System.Windows.Controls.Border)(target));
                    return;
                case 3:
                    this.Border2 = ((System.Windows.Controls.Border)(target));
                    return;
                case 4:
                    this.termsTextBlock = ((System.Windows.Controls.TextBlock)(target));
                    return;
            }
            if ((!this._contentLoaded)) {
                this._contentLoaded = true;
            }
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return ((System.Delegate)(CreateTermsDelegate(delegateType, this, handler)));
        }
    }
}
