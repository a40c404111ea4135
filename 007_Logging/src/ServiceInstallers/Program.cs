/*
 * Registers a Windows service for installation: install tools create this installer because of the
 * RunInstaller attribute, and its constructor builds a process installer that runs the service as
 * LocalSystem and a service installer with automatic start and one required service. The service
 * name, display name and description come from resource strings and a global configuration lookup.
 * Both installers are added as children so install and uninstall handle them together. Each static
 * helper casts its object arguments to the expected types and sets one property or makes one call,
 * so a wrong type throws InvalidCastException.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ServiceInstallers
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        private object components;
        private object serviceProcessInstaller;
        private object serviceInstaller;

        public WindowsServiceInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // The null check keeps Dispose from casting a missing component.
            if (disposing && components != null)
            {
                DisposeComponent(components);
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
            SetAccount(serviceProcessInstaller, ServiceAccount.LocalSystem);
            SetPassword(serviceProcessInstaller, null);
            SetUsername(serviceProcessInstaller, null);
            SetDescription(serviceInstaller, ConcatStrings(GetText(270), GetConfigValue(GetText(334))));
            SetDisplayName(serviceInstaller, ConcatStrings(GetConfigValue(GetText(334)), GetText(354)));
            ((ServiceInstaller) serviceInstaller).ServiceName = Configuration.GlobalConfig.Get(HiddenStrings.Resources.GetString(242));
            SetDependencies(serviceInstaller, new string[]
            {
                HiddenStrings.Resources.GetString(374)
            });
            SetStartType(serviceInstaller, ServiceStartMode.Automatic);
            AddInstallers(GetInstallers(this), new Installer[]
            {
                (Installer) serviceProcessInstaller,
                (Installer) serviceInstaller
            });
        }

        internal static void DisposeComponent(object component)
        {
            ((IDisposable) component).Dispose();
        }

        internal static void SetAccount(object installer, ServiceAccount account)
        {
            ((ServiceProcessInstaller) installer).Account = account;
        }

        internal static void SetPassword(object installer, object password)
        {
            ((ServiceProcessInstaller) installer).Password = (string) password;
        }

        internal static void SetUsername(object installer, object username)
        {
            ((ServiceProcessInstaller) installer).Username = (string) username;
        }

        internal static object GetText(int id)
        {
            return HiddenStrings.Resources.GetString(id);
        }

        internal static object GetConfigValue(object key)
        {
            return Configuration.GlobalConfig.Get((string) key);
        }

        internal static object ConcatStrings(object first, object second)
        {
            // string.Concat treats null as empty, so a missing configuration value leaves only the
            // resource text.
            return string.Concat((string) first, (string) second);
        }

        internal static void SetDescription(object installer, object description)
        {
            ((ServiceInstaller) installer).Description = (string) description;
        }

        internal static void SetDisplayName(object installer, object displayName)
        {
            ((ServiceInstaller) installer).DisplayName = (string) displayName;
        }

        internal static void SetDependencies(object installer, object services)
        {
            ((ServiceInstaller) installer).ServicesDependedOn = (string[]) services;
        }

        internal static void SetStartType(object installer, ServiceStartMode startType)
        {
            ((ServiceInstaller) installer).StartType = startType;
        }

        internal static object GetInstallers(object installer)
        {
            // Children in this collection are run in turn when the parent installs or uninstalls.
            return ((Installer) installer).Installers;
        }

        internal static void AddInstallers(object installers, object added)
        {
            ((InstallerCollection) installers).AddRange((Installer[]) added);
        }
    }
}
