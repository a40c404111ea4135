/*
 * Resolves a pack URI for a named image, falling back to a fixed missing-flag image when the name
 * is null or the built URI cannot be opened as an application resource.
 */
namespace ResourceLoaders
{
    using System;
    using System.Windows;

    internal abstract class ResourceLoader
    {
        private static readonly Uri missingFlagUri;

        static ResourceLoader()
        {
            missingFlagUri = new Uri("pack://application:,,,/Calmedor;component/common/missing_flag_img.png");
        }

        public static Uri GetUri(object name)
        {
            if (name == null)
            {
                return missingFlagUri;
            }
            // The URI is a fetched prefix, the name and a fetched suffix; a non-string name fails
            // the cast, and a malformed result throws here instead of falling back.
            return SelectUri(new Uri(string.Concat(ResourceHost.ResourceLoader.GetString(5320), (string) name, ResourceHost.ResourceLoader.GetString(5438))), missingFlagUri);
        }

        private static Uri SelectUri(Uri uri, Uri fallback)
        {
            if (TryLoadResource(uri))
            {
                return uri;
            }
            return fallback;
        }

        private static bool TryLoadResource(Uri uri)
        {
            bool flag;
            // Any exception from the probe counts as a missing resource.
            try
            {
                Application.GetResourceStream(uri);
                flag = true;
            }
            catch (Exception)
            {
                flag = false;
            }
            return flag;
        }
    }
}
