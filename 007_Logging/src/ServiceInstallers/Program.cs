using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ServiceInstallers
{
    /// <summary>
    /// Picked up by installutil through RunInstaller(true); registers one LocalSystem service that
    /// starts automatically and depends on one other service.
    /// </summary>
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
            // components is never assigned here, so it stays null and nothing is disposed.
            if (disposing && components != null)
            {
                DisposeComponent(components);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both installers must be added to Installers, or the service is not registered or gets no
        /// account.
        /// </summary>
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

        internal static void DisposeComponent(object e)
        {
            ((IDisposable) e).Dispose();
        }

        internal static void SetAccount(object e, ServiceAccount o)
        {
            ((ServiceProcessInstaller) e).Account = o;
        }

        /// <summary>
        /// With LocalSystem, the null password and username are not used and no credentials prompt
        /// appears.
        /// </summary>
        internal static void SetPassword(object e, object o)
        {
            ((ServiceProcessInstaller) e).Password = (string) o;
        }

        internal static void SetUsername(object e, object o)
        {
            ((ServiceProcessInstaller) e).Username = (string) o;
        }

        internal static object GetText(int e)
        {
            return HiddenStrings.Resources.GetString(e);
        }

        internal static object GetConfigValue(object e)
        {
            return Configuration.GlobalConfig.Get((string) e);
        }

        /// <summary>
        /// string.Concat treats a null argument as empty, so a missing config value leaves just the
        /// resource text.
        /// </summary>
        internal static object ConcatStrings(object e, object o)
        {
            return string.Concat((string) e, (string) o);
        }

        internal static void SetDescription(object e, object o)
        {
            ((ServiceInstaller) e).Description = (string) o;
        }

        internal static void SetDisplayName(object e, object o)
        {
            ((ServiceInstaller) e).DisplayName = (string) o;
        }

        /// <summary>
        /// Windows starts each listed service before this one and will not start this one if a
        /// listed service is missing.
        /// </summary>
        internal static void SetDependencies(object e, object o)
        {
            ((ServiceInstaller) e).ServicesDependedOn = (string[]) o;
        }

        internal static void SetStartType(object e, ServiceStartMode o)
        {
            ((ServiceInstaller) e).StartType = o;
        }

        internal static object GetInstallers(object e)
        {
            return ((Installer) e).Installers;
        }

        internal static void AddInstallers(object e, object o)
        {
            ((InstallerCollection) e).AddRange((Installer[]) o);
        }
    }
}
