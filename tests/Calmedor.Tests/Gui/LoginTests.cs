using System.Threading.Tasks;
using App.Login.ViewModels;
using App.Logging.Levels;
using App.MainForm;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Calmedor.Localization;
using Calmedor.ViewModels;
using Moq;
using SettingsProtection;
using Xunit;
using LoginService = global::Sessions.Login.LoginService;
using MainWindowViewModel = global::VpnClient.MainWindowViewModel;

namespace Calmedor.Tests.Gui
{
    [Collection("GUI")]
    public class LoginTests
    {
        /// <summary>
        /// The log in page as the main window opens it, over the real LoginService; the API client
        /// is the given double, or the real one.
        /// </summary>
        private static LoginViewModel OpenLogin(Settings settings, IClientSession session, ILogger logger, out MainWindowViewModel window, out Mock<AppConfiguration.IAppConfiguration> appSettings)
        {
            appSettings = GuiContext.Create(settings, out var services);
            if (logger != null) LoggerFactory.Creator = name => name == nameof(LoginService) ? logger : Mock.Of<App.Logging.ILogConfiguration>();
            appSettings.Setup(c => c.GetConfigStore()).Returns(new SettingsProtector(settings));
            Mock.Get(services).Setup(c => c.LoginManager)
                .Returns(new LoginService(session ?? new ApiClient.HttpApiClient(services), Mock.Of<Machine.IMachineIdentity>(), appSettings.Object));
            window = new MainWindowViewModel(services);
            window.ShowPage(CalmeDorPages.Login);
            return (LoginViewModel)window.CurrentViewModel;
        }

        [Fact]
        public async Task AnEmptyFieldSendsNothingAndStaysOnTheLoginPage()
        {
            var settings = new Settings();
            // The real API client refuses a blank field before it builds a request, so the sign-in
            // logs no failed request.
            var logger = new Mock<App.Logging.ILogConfiguration>();
            var login = OpenLogin(settings, null, logger.Object, out var window, out _);

            login.Username = "user";
            await login.LoginAsync("");

            Assert.Same(login, window.CurrentViewModel);
            Assert.Equal(ResourceNames.UI_loginForm_Error.ToString(), login.ErrorText);
            Assert.Null(settings.AccessToken);
            logger.Verify(l => l.Error(It.IsAny<string>(), It.IsAny<System.Exception>()), Times.Never);
        }

        [Fact]
        public async Task ARefusedSignInShowsItsErrorAndAGoodOneOpensTheMainPageAndKeepsTheToken()
        {
            var settings = new Settings();
            var session = new Mock<IClientSession>();
            session.Setup(s => s.ValidateCredentials("user", "secret")).Returns(true);
            session.Setup(s => s.GetSessionToken()).Returns("token");
            var login = OpenLogin(settings, session.Object, null, out var window, out var appSettings);

            login.Username = "user";
            await login.LoginAsync("wrong");
            Assert.Same(login, window.CurrentViewModel);
            Assert.Equal(ResourceNames.UI_loginForm_Error.ToString(), login.ErrorText);
            Assert.Null(settings.AccessToken);

            await login.LoginAsync("secret");
            Assert.IsType<StatusBarViewModel>(window.CurrentViewModel);
            // The session token and the user go to the settings store, the password to the
            // protected credentials, and the settings are saved.
            Assert.Equal("token", settings.AccessToken);
            Assert.Equal("user", settings.Username);
            Assert.Equal("secret", new SettingsProtector(settings).ReadUsername());
            appSettings.Verify(c => c.Save());
        }
    }
}
