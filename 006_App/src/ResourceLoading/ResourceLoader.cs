/*
 * Turns a relative path into a pack URI under Dynamic/Desktop/Resources. It returns a fixed
 * placeholder image URI when the path is null or no resource stream opens for it.
 */
using System;
using System.Windows;

namespace ResourceLoading
{
    internal abstract class ResourceLoader
    {
        private static readonly Uri _iconUri = new Uri("pack://application:,,,/Calmedor;component/common/missing_flag_img.png");

        public static Uri GetResourceUri(string relativeUri)
        {
            // The path is appended as is, so it needs a leading slash: "/a.png" gives
            // ".../Resources/a.png".
            return relativeUri != null ? GetResourceOrCheckUri(new Uri("pack://application:,,,/Dynamic/Desktop/Resources" + relativeUri)) : _iconUri;
        }

        private static Uri GetResourceOrCheckUri(Uri iconUriH)
        {
            if (CheckUri(iconUriH))
            {
                return iconUriH;
            }

            return _iconUri;
        }
        private static bool CheckUri(Uri iconUriH)
        {
            try
            {
                // Any exception while opening the stream is treated as a missing resource.
                var t = Application.GetResourceStream(iconUriH);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
