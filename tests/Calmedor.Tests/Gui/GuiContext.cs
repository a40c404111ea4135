using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Serialization;
using App.Logging.Entries;
using App.Navigation.Context;
using App.ServiceClient;
using App.UiDispatch;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Localization;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Moq;

namespace Calmedor.Tests.Gui
{
    /// <summary>
    /// The services hub the GUI's view models read, faked: the settings are real, every other
    /// service is an empty mock. Loggers are mocks too, and texts are read as their keys, because
    /// the GUI's own logger and the language dictionaries reach the WPF application object, which
    /// Mono does not have. These hooks are shared, so the classes that set them run one at a time,
    /// in the collection "GUI".
    /// </summary>
    internal static class GuiContext
    {
        // The account flags the server sends are hidden strings; the holder gives them.
        public static readonly string CanConnect = global::ResourceLoader.StringResources.GetString(28580);

        /// <summary>
        /// The account the server describes: its upgrade offers and flags.
        /// </summary>
        public static App.Servers.ServerDetails Account(App.Upgrades.UpgradeOptions offers, params string[] flags)
        {
            return new App.Servers.ServerDetails { Flags = new System.Collections.Generic.List<string>(flags), UpgradeAction = offers };
        }

        public static Mock<AppConfiguration.IAppConfiguration> Create(Settings settings, out IClientServices services)
        {
            LoggerFactory.Creator = name => Mock.Of<App.Logging.ILogConfiguration>();
            // A text is its key: the language dictionaries live in the WPF application's resources.
            DynamicResource.Reader = key => key;

            var appSettings = new Mock<AppConfiguration.IAppConfiguration>();
            appSettings.Setup(c => c.Settings).Returns(settings);

            var context = new Mock<IClientServices> { DefaultValue = DefaultValue.Mock };
            context.Setup(c => c.AppSettings).Returns(appSettings.Object);
            context.Setup(c => c.MessageCenter.Messages).Returns(
                new ReadOnlyObservableCollection<ExpiringMessage>(new ObservableCollection<ExpiringMessage>()));
            services = context.Object;
            return appSettings;
        }

        /// <summary>
        /// The hub as the settings page and its tabs see it: the given protocols offered, no dialog (their
        /// interface names WPF types, which Mono lacks), and ClientApp.ApplyServiceInterfaceSettings handing
        /// what it would send the service to <paramref name="sent"/>; the UI thread's work runs inline.
        /// </summary>
        public static Mock<AppConfiguration.IAppConfiguration> CreateForSettings(Settings settings, VpnProtocol[] protocols, System.Action<ServiceSettings> sent, out Mock<IClientServices> context)
        {
            var appSettings = Create(settings, out var services);
            context = Mock.Get(services);
            context.Setup(c => c.Version).Returns(new System.Version(3, 8, 1, 0));
            context.Setup(c => c.ConnectManager.GetAvailableProtocols()).Returns(protocols);
            context.Setup(c => c.GetWindowDialogs()).Returns((WindowDialogs.IWindowDialogs)null);
            context.Setup(c => c.ApplyServiceInterfaceSettings()).Callback(ServiceSideOfClientApp(appSettings.Object, sent).ApplyServiceInterfaceSettings);
            RunUiInline();
            return appSettings;
        }

        /// <summary>
        /// Mono on Linux has no VerifyVersionInfo, so the Windows version check is answered
        /// here, as that Windows would answer it.
        /// </summary>
        public static void RunOnWindows8OrGreater(bool answer)
        {
            var checks = (IDictionary)typeof(OSVersionHelper)
                .GetField("helpers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var check = checks[OSVersionHelper.KnownOS.Windows8];
            check.GetType().GetMethod("SetResult").Invoke(check, new object[] { (bool?)answer });
        }

        /// <summary>
        /// ClientApp with only what ApplyServiceInterfaceSettings reads: the settings and a service
        /// channel that hands on what it is sent (Mono opens no named pipe).
        /// </summary>
        public static ClientServices.ClientApp ServiceSideOfClientApp(AppConfiguration.IAppConfiguration configuration, System.Action<ServiceSettings> sent)
        {
            var channel = new Mock<ConnectionStateInfo>();
            channel.Setup(c => c.SetServiceSettings(It.IsAny<ServiceSettings>())).Callback(sent);
            var connector = new Mock<App.Logging.ILogService>();
            connector.Setup(c => c.GetConfiguration()).Returns(channel.Object);

            var app = (ClientServices.ClientApp)FormatterServices.GetUninitializedObject(typeof(ClientServices.ClientApp));
            typeof(ClientServices.ClientApp).GetField("appSettings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, configuration);
            typeof(ClientServices.ClientApp).GetField("serviceInterface", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, connector.Object);
            return app;
        }

        /// <summary>
        /// The settings page under a stand-in main window: the real one draws the tray icon for saved
        /// settings, from hidden-string names. Leaving the page is its Dispose.
        /// </summary>
        public static SettingsPage.ViewModels.SettingsViewModel OpenSettingsPage(IClientServices services)
        {
            var navigation = new Mock<App.Shell.INavigationService> { DefaultValue = DefaultValue.Mock };
            navigation.Setup(n => n.Context).Returns(services);
            return new SettingsPage.ViewModels.SettingsViewModel(navigation.Object);
        }

        /// <summary>
        /// Runs what the view models send to the UI thread at once, on the calling thread.
        /// </summary>
        public static void RunUiInline()
        {
            DispatcherProvider.SetInstance(new InlineDispatcher());
        }

        private class InlineDispatcher : App.Dispatch.IUiDispatcher
        {
            public event System.EventHandler ShutdownStarted { add { } remove { } }

            public void Shutdown() { }

            public void Invoke(System.Action action) => action();

            public T Invoke<T>(System.Func<T> func) => func();

            public void BeginInvoke(System.Action action) => action();

            public void BeginInvoke<T>(System.Func<T> func) => func();
        }
    }
}
