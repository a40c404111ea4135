/*
 * Launches an installation with options and optional argument text, and exposes the installer Uri.
 */
using System;

namespace App.Installer
{
    internal interface IInstallerLauncher
    {
        void Install(InstallOptions options, string arguments = null);

        Uri InstallerUri { get; }
    }
}
