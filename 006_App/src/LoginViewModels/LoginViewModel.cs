/*
 * Drives a login page: a login call passes the typed username and the PasswordBox password to the
 * context's login manager, then either opens the main page or flags an error. IsConnecting and
 * HasErrors change through SetProperty, so bound views update, and IsConnecting also blocks
 * overlapping attempts. Going back asks the base window to show the close target.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Calmedor.Common;
using ConfigKinds;

namespace LoginViewModels
{
    internal class LoginViewModel : ViewModelBase, ILoginViewModel
    {
        private bool _IsConnecting;
        public virtual bool IsConnecting
        {
            get { return _IsConnecting; }
            private set { SetProperty(ref _IsConnecting, value); }
        }

        public ICommand CommandSignUp { get; }
        public ICommand CommandForgotPassword { get; }
        public ICommand CommandCreateAccount { get; }
        public ICommand CommandLogin { get; }
        public ICommand CommandBackToWelcome { get; }



        private bool _HasErrors;
        public virtual bool HasErrors
        {
            get { return _HasErrors; }
            private set { SetProperty(ref _HasErrors, value); }
        }

        private string _Username;
        public string Username
        {
            get { return _Username; }
            set { _Username = value; }
        }

        protected override void OnCommandBack()
        {
            BaseWindowVM.ShowPage(SettingsTarget.CLOSE);
        }

        private async Task ExecuteCommandLogin(PasswordBox pb)
        {
            // While one attempt is still awaiting the login manager, any further call returns at
            // once instead of starting a second login.
            if (IsConnecting)
                return;

            IsConnecting = true;
            HasErrors = false;

            var loginSuccessful = await Context.LoginManager.Login(Username, pb.SecurePassword.ToUnsecureString());

            IsConnecting = false;
            if (loginSuccessful)
            {
                BaseWindowVM.ShowMainPage(true, true);
            }
            else
            {
                HasErrors = !loginSuccessful;
            }
        }
    }
}
