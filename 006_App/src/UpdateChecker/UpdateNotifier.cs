/*
 * View model for an update notice that holds a checked update result and the client services. It
 * exposes them to binding as the running version, a flag for optional updates, a window title, the
 * installer address and a command that opens a URL.
 */
using App.Commands;
using System;
using System.Windows.Input;
using App.Installer;
using App.Localization;
using App.Navigation.Context;
using App.Updates;
using App.Version;
using Calmedor.Localization;
using Calmedor.GUI.Core;

namespace UpdateChecker
{
    class UpdateNotifier : ObservableViewModel
    {
        readonly IClientServices _services;
        readonly UpdateInfo _result;
        readonly ICommand _commandOpenUrl;

        public UpdateNotifier(UpdateInfo result, IClientServices services)
        {
            // Services are checked before result, so when both are null the services check throws
            // first.
            if (services == null)
                throw new ArgumentNullException(ResourceLoader.StringResources.GetString(6462));
            if (result == null)
                throw new ArgumentNullException(ResourceLoader.StringResources.GetString(6486));

            _services = services;
            _result = result;
            _commandOpenUrl = new RelayCommand((o) =>
            {
                // The command parameter is converted with ToString, so it must be non-null; its
                // text is used as the URL to open.
                SafeUrlOpener.TryOpenUrl(o.ToString());
            }, null);
        }

        public Version YourVersion => _services.Version;

        public UpdateInfo Result => _result;

        public bool NonMandatoryUpdateAvailable
        {
            get
            {
                // An update that is available but mandatory gives false, as does no update at all.
                return Result.UpdateAvailable && !Result.IsMandatoryUpdate;
            }
        }

        public ICommand CommandOpenUrl => _commandOpenUrl;

        /// <summary>
        /// Recomputed on every read from a resource format string, a global configuration value and
        /// the updater resource name.
        /// </summary>
        public string Title => string.Format(ResourceLoader.StringResources.GetString(6502), Configuration.GlobalConfig.Get(ResourceLoader.StringResources.GetString(1454)), ResourceNames.Common_Updater);

        /// <summary>
        /// Asks the services for an installer launcher on every read instead of keeping one.
        /// </summary>
        public Uri InstallerUri => _services.GetInstallerLauncher().InstallerUri;
    }
}
