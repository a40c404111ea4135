/*
 * Opens a URL with the shell's default handler through Process.Start. If the start fails, it logs
 * a warning and shows a localized notice dialog instead of throwing. OpenUrl converts a Uri to a
 * string and delegates to TryOpenUrl.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Calmedor.Common.Logging;
using Calmedor.Localization;

namespace Calmedor.GUI.Core
{
    /// <summary>
    /// Contains safe Start methods
    /// </summary>
    static class SafeUrlOpener
    {
        private static readonly ILogger _Logger = LoggerFactory.Get("SafeUrlOpener");

        /// <summary>
        /// Safely Starts the Process
        /// </summary>
        /// <param name="url">url to start</param>
        public static void OpenUrl(Uri url)
        {
            if (url == null) throw new ArgumentNullException("url");
            TryOpenUrl(url.ToString());
        }

        /// <summary>
        /// Safely Starts the Process
        /// </summary>
        /// <param name="url">url to start</param>
        public static void TryOpenUrl(string url)
        {
            if (url == null)
                throw new ArgumentNullException("url");

            // Only exceptions from Process.Start are caught. A null url still reaches the caller
            // as ArgumentNullException.
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                _Logger.Warn("Unable to start: " + url + " - " + ex.Message);
                // The dialog has no owner window. The url is formatted into the localized text, so
                // the url also appears in the message alongside the logged warning.
                MessageDialog.Show(
                    null,
                    String.Format(ResourceNames.SafeUrlOpen_UnableToOpen_Text.ToString(), url),
                    ResourceNames.Common_Notice.ToString(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
           

        }
    }
}
