using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using Icons;
using App.Startup3;
using FreeAccount;

namespace Navigation2 {
    public partial class SplashView : UserControl {
        #region Generated InitializeComponent
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        public void InitializeComponent() {
            if (!this._contentLoaded) {
                this._contentLoaded = true;
                System.Uri resourceLocator = new System.Uri(((string)(ResourceLoader.StringResources.GetString(42474))), System.UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }
        #endregion

        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        void IComponentConnector.Connect(int connectionId, object target) {
            if ((connectionId == 1)) {
                this.@this = ((SplashView)(target));
            }
            else if ((!this._contentLoaded)) {
                this._contentLoaded = true;
            }
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return ((System.Delegate)(CreateSplashDelegate(delegateType, this, handler)));
        }
    }
}
