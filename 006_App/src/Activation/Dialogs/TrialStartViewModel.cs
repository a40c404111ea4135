/*
 * Builds a four-slide intro whose two commands end the same way, through the shared CompleteIntro
 * path. IsBusy raises change notification through the base SetProperty and can only be set from
 * inside this class.
 */
using System.Windows.Input;
using App.Intro.ViewModels;
using Intro;

namespace Activation.Dialogs {
    internal class TrialStartViewModel : IntroPageViewModel, IOnboardingViewModel {
        private readonly object logger;
        private bool isBusy;

        /// <summary>
        /// Shows the four intro slides; either choice ends the intro for good and leads to log in.
        /// </summary>
        public TrialStartViewModel(App.Shell.INavigationService navigator) : base(navigator) {
            IntroItems = new System.Collections.Generic.List<IntroItems.IIntroItem> { new IntroPageOne(), new IntroPageTwo(), new IntroPageThree(), new IntroPageFour() };
            CommandHaveAccount = new App.Commands.RelayCommand(o => CompleteIntro());
            CommandStartTrial = new App.Commands.RelayCommand(o => CompleteIntro());
        }

        /// <summary>
        /// The flag is saved before navigating, so the stored settings already hold IntroCompleted
        /// when the login page is shown. Both commands run this exact path, so the choice the user
        /// picks makes no difference here.
        /// </summary>
        private void CompleteIntro() {
            Context.AppSettings.Settings.IntroCompleted = true;
            Context.AppSettings.Save();
            BaseWindowVM.ShowPage(Calmedor.ViewModels.CalmeDorPages.Login, null);
        }

        public ICommand CommandHaveAccount { get; }

        public ICommand CommandStartTrial { get; }

        public bool IsBusy { get { return isBusy; } private set { base.SetProperty(ref isBusy, value); } }
    }
}
