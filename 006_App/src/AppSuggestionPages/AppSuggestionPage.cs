/*
 * A user control that offers itself as one suggestion entry and takes its list box from its
 * markup. GetItems yields one item made by SuggestionItem.FromParentTabItem from this control.
 * InitializeComponent loads the markup once, and the loader calls Connect to hand over named
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace AppSuggestionPages
{
    public class AppSuggestionPage : UserControl, ISuggestionContainer, System.Windows.Markup.IComponentConnector
    {
        internal ListBox lbApps;
        bool contentLoaded;
        /// <summary>
        /// The iterator is lazy, so the item is built only when the sequence is enumerated, and
        /// again on each enumeration.
        /// </summary>
        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return SuggestionItem.FromParentTabItem(
                this
                );
        }

        #pragma warning disable 1591

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (contentLoaded) {
                return;
            }
            contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/kitn3y_39064wp_2025_09_28;component/4ukpg_39064wp_2025_09_28/nwpIBr_390" +
                    "64wp_2025_09_28/jE5c76bECkM0Ie5BRXdx.xaml", System.UriKind.Relative);

            #line 1 "jE5c76bECkM0Ie5BRXdx.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

            #line default
            #line hidden
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Id 1 is the list box. Any other id falls through and only sets the loaded flag.
            if (connectionId == 1) {
                this.lbApps = ((System.Windows.Controls.ListBox)(target));
                return;
            }
            this.contentLoaded = true;
        }
    }
}
