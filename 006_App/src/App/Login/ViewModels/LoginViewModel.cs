/*
 * Backs the login page by exposing four commands, a connecting flag, an error message and the user
 * name for binding. The constructor builds the commands once and routes them through a nested
 * handler object that holds this view model and the navigation service. Log in reads the password
 * from the bound PasswordBox and passes it to LoginAsync. LoginAsync toggles IsConnecting around
 * the sign-in call and then either shows the main page or sets ErrorText. While IsConnecting is
 * true, a repeated log in and the sign up command both return without acting.
 */
namespace App.Login.ViewModels
{
    using Calmedor.Common;
    using Calmedor.Localization;
    using Calmedor.ViewModels;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using System.Windows.Input;
    using App.Installer;
    using App.Login;
    using App.Shell;
    using App.Commands;
    using global::Navigation.Base;

    internal class LoginViewModel : BackCommandViewModel, ILoginVM
    {
        /// <summary>
        /// Set only by LoginAsync; while true it also blocks the sign up command.
        /// </summary>
        private bool isConnecting;

        /// <summary>
        /// Held as object and cast back to string in the ErrorText getter; only strings are ever
        /// assigned.
        /// </summary>
        private object errorText;

        private readonly System.Windows.Input.ICommand commandSignUp;

        private readonly System.Windows.Input.ICommand commandForgotPassword;

        private readonly System.Windows.Input.ICommand commandCreateAccount;

        private readonly System.Windows.Input.ICommand commandLogin;

        private string username;

        /// <summary>
        /// Log in takes the PasswordBox as its parameter; create account and forgot password open
        /// their web pages; sign up and back return to the intro.
        /// </summary>
        public LoginViewModel(INavigationService navigator) : base(navigator)
        {
            // A single handler instance serves all four commands, so each one reaches the same
            // view model and navigator.
            var handlers = new NavigationHandlers { owner = this, navigator = navigator };
            commandLogin = new RelayCommand(handlers.RunNavigationAsync);
            commandCreateAccount = new RelayCommand(handlers.OpenAccountPage);
            commandForgotPassword = new RelayCommand(handlers.ShowSecondaryPage);
            commandSignUp = new RelayCommand(handlers.ShowIntroPage);
        }

        public ICommand CommandSignUp
        {
            get
            {
                return commandSignUp;
            }
        }

        public ICommand CommandForgotPassword
        {
            get
            {
                return commandForgotPassword;
            }
        }

        public ICommand CommandCreateAccount
        {
            get
            {
                return commandCreateAccount;
            }
        }

        public ICommand CommandLogin
        {
            get
            {
                return commandLogin;
            }
        }

        public virtual bool IsConnecting
        {
            get
            {
                return isConnecting;
            }
            private set
            {
                SetProperty(ref isConnecting, value, ResourceLoader.StringResources.GetString(6524));
            }
        }

        public virtual string ErrorText
        {
            get
            {
                return (string)errorText;
            }
            private set
            {
                SetProperty(ref errorText, value, nameof(ErrorText));
            }
        }

        public string Username
        {
            get
            {
                return username;
            }
            // Plain setter with no change notification; LoginAsync reads the value when sign-in
            // starts.
            set
            {
                username = value;
            }
        }

        /// <summary>
        /// Goes straight to the intro through BaseWindowVM, without the IsConnecting check that the
        /// sign up command applies.
        /// </summary>
        protected override void OnCommandBack()
        {
            BaseWindowVM.ShowPage(CalmeDorPages.Intro, null);
        }

        /// <summary>
        /// Signs in with the name and the password the login command read from the box. Returns at
        /// once if a sign-in is already running, so a second click never starts a parallel request.
        /// </summary>
        internal async Task LoginAsync(string password)
        {
            if (IsConnecting)
            {
                return;
            }
            IsConnecting = true;
            // Clearing first removes a message left by an earlier failed attempt while the new
            // attempt runs.
            ErrorText = string.Empty;
            bool signedIn = await Context.LoginManager.SignInAsync(Username, password);
            // Reset before the result is checked, so the form is usable again after both success
            // and failure.
            IsConnecting = false;
            if (!signedIn)
            {
                ErrorText = ResourceNames.UI_loginForm_Error.ToString();
                return;
            }
            BaseWindowVM.ShowMainPage(true, true);
        }

        private sealed class NavigationHandlers
        {
            public LoginViewModel owner;
            public INavigationService navigator;

            /// <summary>
            /// Passes InstallOptions.CreateAccount to the installer launcher; the command parameter
            /// is ignored.
            /// </summary>
            internal void OpenAccountPage(object parameter)
            {
                owner.Context.GetInstallerLauncher().Install(InstallOptions.CreateAccount, null);
            }

            internal void ShowIntroPage(object parameter)
            {
                if (owner.IsConnecting)
                {
                    return;
                }
                navigator.ShowPage(CalmeDorPages.Intro, null);
            }

            /// <summary>
            /// The parameter must be a PasswordBox, or the cast throws; its SecurePassword becomes
            /// a plain string for LoginAsync.
            /// </summary>
            internal async void RunNavigationAsync(object parameter)
            {
                await owner.LoginAsync(((PasswordBox)parameter).SecurePassword.ToUnsecureString());
            }

            /// <summary>
            /// Same launcher call as OpenAccountPage, but with InstallOptions.ForgotPassword.
            /// </summary>
            internal void ShowSecondaryPage(object parameter)
            {
                owner.Context.GetInstallerLauncher().Install(InstallOptions.ForgotPassword, null);
            }
        }
    }
}
