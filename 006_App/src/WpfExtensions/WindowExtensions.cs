/*
 * Sets a WPF window's dialog result only if none has been set yet, and reports whether the
 * assignment happened.
 */
using System.Windows;
using WpfExtensions;

namespace WpfExtensions
{
    internal static class WindowExtensions
    {
        public static bool SetDialogResult(this object window, bool value)
        {
            bool result;
            var dialogResult = ((Window)window).DialogResult;
            if (dialogResult != null)
            {
                result = false;
            }
            else
            {
                ((Window)window).DialogResult = value;
                result = true;
            }
            return result;
        }
    }
}
