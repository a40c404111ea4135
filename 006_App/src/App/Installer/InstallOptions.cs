namespace App.Installer
{
    /// <summary>
    /// The web pages IInstallerLauncher.Install opens: the cases InstallerUriProvider handles and
    /// the ones its callers ask for.
    /// </summary>
    internal enum InstallOptions
    {
        ProductWebsite,
        Tour,
        Pricing,
        Support,
        Blog,
        FindNetworkSettings,
        IPCheck,
        DpiCheck,
        CreateAccount,
        ForgotPassword,
        Repair,
        ChromeExtension,
        FirefoxExtension,
        TermsOfService,
        PrivacyPolicy
    }
}
