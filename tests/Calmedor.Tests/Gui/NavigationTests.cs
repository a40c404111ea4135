using System.Reflection;
using Activation.Dialogs;
using App.Login.ViewModels;
using Calmedor.Configuration;
using Calmedor.ViewModels;
using Moq;
using Xunit;
using MainWindowViewModel = global::VpnClient.MainWindowViewModel;

namespace Calmedor.Tests.Gui
{
    [Collection("GUI")]
    public class NavigationTests
    {
        [Fact]
        public void StartPageIsIntroUntilTheIntroIsDoneAndLoginAfter()
        {
            var settings = new Settings();
            var appSettings = GuiContext.Create(settings, out var services);
            var window = new MainWindowViewModel(services);

            window.ShowStartPage();
            var intro = Assert.IsType<TrialStartViewModel>(window.CurrentViewModel);

            intro.CommandHaveAccount.Execute(null);
            Assert.IsType<LoginViewModel>(window.CurrentViewModel);
            Assert.True(settings.IntroCompleted);
            appSettings.Verify(c => c.Save());

            var restarted = new MainWindowViewModel(services);
            restarted.ShowStartPage();
            Assert.IsType<LoginViewModel>(restarted.CurrentViewModel);
        }

        [Fact]
        public void ShowPagePushesTheBackStackAndNavigateBackReturns()
        {
            GuiContext.Create(new Settings(), out var services);
            var window = new MainWindowViewModel(services);

            window.ShowMainPage(false, false);
            var main = window.CurrentViewModel;
            window.ShowPage(CalmeDorPages.Intro);
            window.ShowPage(CalmeDorPages.Intro);
            window.ShowPage(CalmeDorPages.Login);

            window.NavigateBack();
            Assert.IsType<TrialStartViewModel>(window.CurrentViewModel);
            window.NavigateBack();
            Assert.Same(main, window.CurrentViewModel);
            window.NavigateBack();
            Assert.Same(main, window.CurrentViewModel);

            // A popup message (its page view model needs a WPF bitmap, so it is set directly)
            // is not a page to go back to.
            typeof(MainWindowViewModel).GetMethod("SetCurrentPage", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window, new object[] { main, CalmeDorPages.SimplePopupMessage });
            window.ShowPage(CalmeDorPages.Login);
            window.NavigateBack();
            Assert.Same(main, window.CurrentViewModel);
        }

        [Fact]
        public void ShowMainPageClearsTheBackStack()
        {
            GuiContext.Create(new Settings(), out var services);
            var window = new MainWindowViewModel(services);

            window.ShowPage(CalmeDorPages.Intro);
            window.ShowPage(CalmeDorPages.Login);
            window.ShowMainPage(false, false);
            var main = window.CurrentViewModel;

            window.NavigateBack();
            Assert.Same(main, window.CurrentViewModel);
            Assert.IsType<App.MainForm.StatusBarViewModel>(main);
        }
    }
}
