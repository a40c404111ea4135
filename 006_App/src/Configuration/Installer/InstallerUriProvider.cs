/*
 * Opens product web pages in the browser, chosen by an install option. Each option maps to one
 * configuration key, and the address read from it is used as is or filled with the user's
 * two-letter language code. An optional suffix is then appended, and the result goes to a URL
 * opener. The installer download address is built the same way but returned as a Uri instead of
 * opened. The settings object passed to the constructor is the only state, and only its language
 * code is read, at the time of each call.
 */
using System;

namespace Configuration.Installer
{
    internal class InstallerUriProvider : App.Installer.IInstallerLauncher
    {
        /// <summary>
        /// Kept as a reference so the language code is read when a URL is built, not fixed when the
        /// object is constructed.
        /// </summary>
        private readonly Calmedor.Configuration.Settings _settings;

        public InstallerUriProvider(Calmedor.Configuration.Settings e)
        {
            _settings = e;
        }

        /// <summary>
        /// Templated keys get the language code as format argument {0}. For example, a template
        /// ".../{0}/signup" with code "fr" would give ".../fr/signup". The suffix i is appended to
        /// whichever address results. C# concatenation treats a null i as empty, so by default the
        /// bare address is opened.
        /// </summary>
        public void Install(App.Installer.InstallOptions e, string i = null)
        {
            string url;
            switch (e)
            {
                case App.Installer.InstallOptions.Repair:
                    // The firewall error dialog's repair page; the suffix it passes is the account's id.
                    url = Configuration.GlobalConfig.Get("me.website.repair.url");
                    break;

                case App.Installer.InstallOptions.ProductWebsite:
                    url = string.Format(Configuration.GlobalConfig.Get("me.website.home.url"), _settings.LanguageCodeTwoLetter);
                    break;

                case App.Installer.InstallOptions.Tour:
                    url = Configuration.GlobalConfig.Get("me.website.tour.url");
                    break;

                case App.Installer.InstallOptions.Pricing:
                    url = Configuration.GlobalConfig.Get("me.website.upgrade.url");
                    break;

                case App.Installer.InstallOptions.Support:
                    // The configuration key for this case comes from a resource string rather than
                    // a literal, so changing that resource changes which entry is read.
                    url = Configuration.GlobalConfig.Get(ResourceLoader.Resources.GetString(19130));
                    break;

                case App.Installer.InstallOptions.Blog:
                    url = Configuration.GlobalConfig.Get("me.website.blog.url");
                    break;

                case App.Installer.InstallOptions.FindNetworkSettings:
                    url = string.Format(Configuration.GlobalConfig.Get("me.website.network_settings.url"), _settings.LanguageCodeTwoLetter);
                    break;

                case App.Installer.InstallOptions.IPCheck:
                    url = string.Format(Configuration.GlobalConfig.Get("me.website.check.url"), _settings.LanguageCodeTwoLetter);
                    break;

                case App.Installer.InstallOptions.DpiCheck:
                    url = string.Format(Configuration.GlobalConfig.Get("me.website.dpi_check.url"), _settings.LanguageCodeTwoLetter);
                    break;

                case App.Installer.InstallOptions.CreateAccount:
                    url = string.Format(Configuration.GlobalConfig.Get("me.website.create_account.url"), _settings.LanguageCodeTwoLetter);
                    break;

                case App.Installer.InstallOptions.ForgotPassword:
                    url = string.Format(Configuration.GlobalConfig.Get("me.website.forgot_password.url"), _settings.LanguageCodeTwoLetter);
                    break;

                case App.Installer.InstallOptions.ChromeExtension:
                    url = Configuration.GlobalConfig.Get("me.website.chrome_extension.url");
                    break;

                case App.Installer.InstallOptions.FirefoxExtension:
                    url = Configuration.GlobalConfig.Get("me.website.firefox_extension.url");
                    break;

                case App.Installer.InstallOptions.TermsOfService:
                    url = Configuration.GlobalConfig.Get("TermsOfServiceUrl");
                    break;

                case App.Installer.InstallOptions.PrivacyPolicy:
                    url = Configuration.GlobalConfig.Get("PrivacyPolicyUrl");
                    break;

                // An option value without a case here throws before anything is opened, so a newly
                // added option needs its own case.
                default:
                    throw new ArgumentOutOfRangeException("value", e, null);
            }
            Calmedor.GUI.Core.SafeUrlOpener.TryOpenUrl(url + i);
        }

        /// <summary>
        /// Rebuilt on every read, so a changed language code shows up on the next access. The Uri
        /// constructor throws if the formatted string is not a valid absolute URI.
        /// </summary>
        public Uri InstallerUri
        {
            get { return new Uri(string.Format(Configuration.GlobalConfig.Get("me.website.installer_download.url"), _settings.LanguageCodeTwoLetter)); }
        }
    }
}
