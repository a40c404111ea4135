/*
 * Gives StartupView static helpers that forward to the string resource loader,
 * Startup5.Bootstrap2.Run2, WPF component loading and delegate creation by method name. It also
 * holds a load-once flag and a static slot for a current instance. The partial class's
 * InitializeComponent reads its markup URI through StringResources.GetString.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;
namespace App.Startup3 {
    /// <summary>
    /// StartupView
    /// </summary>
    public partial class StartupView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// Set before LoadComponent runs, so the markup loads at most once per instance; Connect
        /// can also set it.
        /// </summary>
        private bool _contentLoaded;

        private static object currentStartupView;

        internal static void PrepareStartupResources() {
            ResourceLoader.StringResources.Initialize();
        }

        internal static void PrepareStartupModules() {
            Startup5.Bootstrap2.Run2();
        }

        internal static bool IsStartupViewNull() {
            return (currentStartupView == null);
        }

        internal static StartupView GetStartupView() {
            return ((StartupView)(currentStartupView));
        }

        internal static object GetStartupResource(int fileIndex) {
            return ResourceLoader.StringResources.GetString(fileIndex);
        }

        internal static void LoadStartupComponent(object obj0, object obj1) {
            System.Windows.Application.LoadComponent(((System.Windows.Controls.UserControl)(obj0)), ((System.Uri)(obj1)));
        }

        /// <summary>
        /// Binds a handler by method name on obj; _CreateDelegate passes this control as obj.
        /// </summary>
        internal static object CreateStartupDelegate(System.Type type, object obj, object name) {
            return System.Delegate.CreateDelegate(type, ((object)(obj)), ((string)(name)));
        }
    }
}
