/*
 * Hands a URL to the shell through Process.Start. If that fails, it logs a warning to a file
 * logger and shows a notice with the localized "unable to open" text. OpenUrl accepts any non-null
 * object and passes on its ToString result, while OpenUrlSafely casts its argument to string.
 * Launch exceptions are caught, but null arguments still throw ArgumentNullException.
 */
using Calmedor.Localization;
using LoggingApi;
using ResourceApi;
using StartupApi;
using System;
using System.Diagnostics;
using System.Windows;

namespace UrlSafety
{
    abstract class SafeUrlOpener
    {
        private static readonly FileLogger logger;

        /// <summary>
        /// Creates the logger once, after the same two initializers, before any method can use it.
        /// </summary>
        static SafeUrlOpener()
        {
            StringResources.vigoFS9mk1();
            StartupHelper.cSFM0UbzyPwN1();
            logger = new FileLogger(StringResources.voEoRKAYfy(24198));
        }

        public static void OpenUrl(object uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(StringResources.voEoRKAYfy(23818));
            }

            OpenUrlSafely(uri.ToString());
        }

        public static void OpenUrlSafely(object url)
        {
            if (url == null)
            {
                throw new ArgumentNullException(StringResources.voEoRKAYfy(16352));
            }

            try
            {
                Process.Start((string)url);
            }
            catch (Exception ex)
            {
                logger.Warn(StringResources.voEoRKAYfy(24102) + (string)url + StringResources.voEoRKAYfy(24136) + ex.Message);
                y9wBeyilalk3s61nC3Q.MessageBoxHelper.NmXSglBIOQ(null, String.Format(ResourceNames.SafeUrlOpen_UnableToOpen_Text.ToString(), url), ResourceNames.Common_Notice.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
    }
}
