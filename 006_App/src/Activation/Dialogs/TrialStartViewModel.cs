using System.Windows.Input;
using App.Intro.ViewModels;
using Intro;

namespace Activation.Dialogs {
    internal class TrialStartViewModel : IntroPageViewModel, IOnboardingViewModel {
        private readonly object logger;
        private bool isBusy;

        public ICommand CommandHaveAccount { get; }

        public ICommand CommandStartTrial { get; }

        /// <summary>
        /// The setter is private so only this page can change the busy state, and SetProperty
        /// raises the change notification for bindings.
        /// </summary>
        public bool IsBusy { get { return isBusy; } private set { base.SetProperty(ref isBusy, value); } }
    }
}
