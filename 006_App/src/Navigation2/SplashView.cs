/*
 * Sets up SplashView so that construction initializes the string resources and calls
 * Startup5.Bootstrap2.Run2 before loading its markup, whose URI comes from those resources. The
 * other static members forward to the same services, to WPF component loading and to delegate
 * creation by method name. They can also read a static instance slot.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;
namespace Navigation2 {
    /// <summary>
    /// SplashView
    /// </summary>
    public partial class SplashView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        /// <summary>
        /// Connect sets this field to the SplashView target for connection id 1, and for that id it
        /// leaves the load flag untouched.
        /// </summary>
        internal object @this;
        private bool _contentLoaded;

        internal static object currentSplashView;

        public SplashView() {
            // Runs before InitializeComponent, which reads its markup URI through
            // StringResources.GetString.
            ResourceLoader.StringResources.Initialize();
            Startup5.Bootstrap2.Run2();
            InitializeComponent();
        }

        internal static void PrepareSplashResources() {
            ResourceLoader.StringResources.Initialize();
        }

        internal static void PrepareSplashModules() {
            Startup5.Bootstrap2.Run2();
        }

        internal static bool IsSplashViewNull() {
            return (currentSplashView == null);
        }

        internal static SplashView GetSplashView() {
            return ((SplashView)(currentSplashView));
        }

        internal static void LoadSplashComponent(object obj0, object obj1) {
            System.Windows.Application.LoadComponent(((System.Windows.Controls.UserControl)(obj0)), ((System.Uri)(obj1)));
        }

        internal static object CreateSplashDelegate(System.Type type, object obj, object name) {
            return System.Delegate.CreateDelegate(type, ((object)(obj)), ((string)(name)));
        }
    }
}
