/*
 * Declares SvgIconView, whose markup is a canvas of grouped path shapes, with one field for each
 * named element. Construction initializes the string resources, calls Startup5.Bootstrap2.Run2 and
 * then loads the markup. While loading, WPF calls Connect once per named element, which fills
 * these fields. The static members forward to the same services or read a static instance slot.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;
namespace Icons {
    /// <summary>
    /// SvgIconView
    /// </summary>
    public partial class SvgIconView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// Connect fills this field for connection id 1 with a Canvas. Ids 2 to 15 fill the fields
        /// below in declaration order with Canvas groups and Path shapes. All of them are typed
        /// object, so callers cast back before use.
        /// </summary>
        internal object SvgRoot;
        
        internal object path2;
        
        internal object FrameGroup;
        
        internal object ShapeGroup;
        
        internal object path9;
        
        internal object DetailGroup;
        
        internal object path13;
        
        internal object path15;
        
        internal object path17;
        
        internal object path19;
        
        internal object path21;
        
        internal object path23;
        
        internal object path25;
        
        internal object path27;
        
        internal object path29;
        /// <summary>
        /// Stops InitializeComponent from loading the markup twice.
        /// </summary>
        private bool _contentLoaded;

        internal static object currentIconView;

        public SvgIconView() {
            ResourceLoader.StringResources.Initialize();
            Startup5.Bootstrap2.Run2();
            InitializeComponent();
        }

        internal static void PrepareIconResources() {
            ResourceLoader.StringResources.Initialize();
        }

        internal static void PrepareIconModules() {
            Startup5.Bootstrap2.Run2();
        }

        internal static bool IsIconViewNull() {
            return (currentIconView == null);
        }

        internal static SvgIconView GetIconView() {
            return ((SvgIconView)(currentIconView));
        }

        internal static object GetIconResource(int fileIndex) {
            return ResourceLoader.StringResources.GetString(fileIndex);
        }

        internal static void LoadIconComponent(object obj0, object obj1) {
            System.Windows.Application.LoadComponent(((System.Windows.Controls.UserControl)(obj0)), ((System.Uri)(obj1)));
        }
    }
}
