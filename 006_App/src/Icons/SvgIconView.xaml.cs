using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Markup;

namespace Icons {
    public partial class SvgIconView : UserControl {
        #region Generated InitializeComponent
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        public void InitializeComponent() {
            if (!this._contentLoaded) {
                this._contentLoaded = true;
                System.Uri resourceLocator = new System.Uri(((string)(ResourceLoader.StringResources.GetString(42064))), System.UriKind.Relative);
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
                    this.SvgRoot = ((System.Windows.Controls.Canvas)(target));
                    return;
                case 2:
                    this.path2 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 3:
                    this.FrameGroup = ((System.Windows.Controls.Canvas)(target));
                    return;
                case 4:
                    this.ShapeGroup = ((System.Windows.Controls.Canvas)(target));
                    return;
                case 5:
                    this.path9 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 6:
                    this.DetailGroup = ((System.Windows.Controls.Canvas)(target));
                    return;
                case 7:
                    this.path13 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 8:
                    this.path15 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 9:
                    this.path17 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 10:
                    this.path19 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 11:
                    this.path21 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 12:
                    this.path23 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 13:
                    this.path25 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 14:
                    this.path27 = ((System.Windows.Shapes.Path)(target));
                    return;
                case 15:
                    this.path29 = ((System.Windows.Shapes.Path)(target));
                    return;
            }
            if ((!this._contentLoaded)) {
                this._contentLoaded = true;
            }
        }
    }
}
