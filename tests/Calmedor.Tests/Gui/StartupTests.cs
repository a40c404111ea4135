using App.Startup;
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
    }
}
