using System;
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
        /// Every API request goes to the endpoint ClientApp hands the API client: the address its text
        /// prefixes, the Host header and the certificate pins of GlobalConfig's API host keys. ClientApp
        /// keeps its settings in the user's application data folder, here a new one.
        /// </summary>
        [Fact]
        public void ClientAppHandsTheApiClientItsEndpointFromGlobalConfig()
        {
            var appData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir.Create());
            try
            {
                LoggerFactory.Creator = name => Mock.Of<App.Logging.ILogConfiguration>();
                var endpoint = new ClientServices.ClientApp().GetClientSession().GetApiEndpoint();

                Assert.Equal(ResourceLoader.StringResources.GetString(16580) + GlobalConfig.Get("calmedor.hostname"), endpoint.ToString());
                Assert.Equal(GlobalConfig.Get("calmedor.hostname"), endpoint.GetLabel());
                Assert.Equal(GlobalConfig.Get<string[]>("calmedor.whitelisted_server_certs_hash"), endpoint.GetTags());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            }
        }
    }
}
