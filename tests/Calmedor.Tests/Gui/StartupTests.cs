using App.ServiceClient;
using App.Startup;
using Calmedor.Common.Logging;
using Configuration;
using Moq;
using Xunit;

namespace Calmedor.Tests.Gui
{
    public class StartupTests
    {
        [Theory]
        [InlineData(new string[0], true)]
        [InlineData(new[] { "/hide" }, false)]
        [InlineData(new[] { "/delayedVisible" }, false)]
        public void RelaunchSwitchesChooseWhetherTheWindowIsShown(string[] commandLine, bool shown)
        {
            Assert.Equal(shown, SingleInstanceApp.ShowsWindowOnRelaunch(commandLine));
        }

        /// <summary>
        /// Mono opens no channel to a named pipe, so the addresses are read where the channels take them.
        /// </summary>
        [Fact]
        public void ServiceConnectorBuildsTheFourAddressesFromGlobalConfig()
        {
            LoggerFactory.Creator = name => Mock.Of<App.Logging2.ILogConfiguration>();
            var connector = new ServiceConnector();
            var pipeBase = (string)GlobalConfig.Get("IpcIdentifier");

            foreach (var channel in new[] { ".Log", ".Configuration", ".Network", ".Connection" })
            {
                var address = connector.ChannelAddress(channel).Uri;
                Assert.Equal("net.pipe", address.Scheme);
                Assert.Equal(pipeBase + channel, address.OriginalString);
            }
        }
    }
}
