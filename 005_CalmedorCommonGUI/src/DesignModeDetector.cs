/*
 * Reports whether code runs inside a visual designer by asking a fresh DependencyObject.
 */
using System.ComponentModel;
using System.Windows;

namespace Calmedor.Common.GUI {
    public static class DesignModeDetector {
        public static bool IsDesignMode
        {
            get { return DesignerProperties.GetIsInDesignMode(new DependencyObject()); }
        }
    }
}
