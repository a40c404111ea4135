/*
 * Maps a theme name to a relative pack URI for a XAML resource. It uses the default skin when the
 * name is null or the themed resource cannot be opened.
 */
using System;
using System.Windows;

namespace ResourceLoading
{
    internal static class PackUriLoader
    {
        private static readonly Uri DefaultUri = new Uri("/Calmedor;component/GUI/DefaultSkin.xaml", UriKind.Relative);

        public static Uri ToPackUri(object themeName)
        {
            // For example, "Dark" yields Dark.xaml in the themes folder if that resource opens. A
            // name that is not a string throws on the cast.
            return themeName == null ? DefaultUri : ResolveUri(new Uri("/Calmedor;component/GUI/Themes/VisualStudioWhite/" + (string)themeName + ".xaml", UriKind.Relative), DefaultUri);
        }

        private static Uri ResolveUri(Uri candidate, Uri fallback)
        {
            return CanOpenResource(candidate) ? candidate : fallback;
        }

        private static bool CanOpenResource(Uri uri)
        {
            try
            {
                Application.GetResourceStream(uri);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
