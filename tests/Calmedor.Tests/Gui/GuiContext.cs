using System.Collections.ObjectModel;
using App.Logging.Entries;
using App.Navigation.Context;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Moq;

namespace Calmedor.Tests.Gui
{
    /// <summary>
    /// The services hub the GUI's view models read, faked: the settings are real, every other
    /// service is an empty mock. Loggers are mocks too, because the GUI's own logger reaches the
    /// WPF application object, which Mono does not have.
    /// </summary>
    internal static class GuiContext
    {
        public static Mock<AppConfiguration.IAppConfiguration> Create(Settings settings, out IClientServices services)
        {
            LoggerFactory.Creator = name => Mock.Of<App.Logging2.ILogConfiguration>();

            var appSettings = new Mock<AppConfiguration.IAppConfiguration>();
            appSettings.Setup(c => c.Settings).Returns(settings);

            var context = new Mock<IClientServices> { DefaultValue = DefaultValue.Mock };
            context.Setup(c => c.AppSettings).Returns(appSettings.Object);
            context.Setup(c => c.MessageCenter.Messages).Returns(
                new ReadOnlyObservableCollection<ExpiringMessage>(new ObservableCollection<ExpiringMessage>()));
            services = context.Object;
            return appSettings;
        }
    }
}
