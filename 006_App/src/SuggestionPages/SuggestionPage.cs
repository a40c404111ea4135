/*
 * A user control that presents itself as one suggestion entry and loads its markup in the
 * constructor. GetItems lazily yields a single item made by SuggestionItem.FromParentTabItem from
 * this control. _CreateDelegate binds a named handler method on this instance to a given delegate
 * type. Connect only sets the loaded flag, whatever id it receives.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace SuggestionPages
{
    public class SuggestionPage : UserControl, ISuggestionContainer, System.Windows.Markup.IComponentConnector
    {
        bool contentLoaded;
        public SuggestionPage()
        {
            InitializeComponent();
        }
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
            System.Uri resourceLocater = new System.Uri("/kitn3y_39064wp_2025_09_28;component/4ukpg_39064wp_2025_09_28/n3tjNI_39064w" +
                    "p_2025_09_28/SgHC9tbl3964J0qGtYt.xaml", System.UriKind.Relative);

            #line 1 "N4FLpsbEK1FHsDf54Fqf.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

            #line default
            #line hidden
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal global::System.Delegate _CreateDelegate(global::System.Type delegateType, string handler) {
            // Binds by method name on this instance and throws if no method matches the delegate
            // type.
            return global::System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Connect never stores a target, so this control keeps no named element fields.
            if (contentLoaded) {
                return;
            }
            contentLoaded = true;
        }
    }
}
