/*
 * Backs the login page. It exposes commands and bindable state, and runs a login attempt against
 * the context's login manager using the entered user name and password. On success it opens the
 * main page; on failure it shows a localized error. Going back shows the intro page.
 */
using Calmedor.Common;
using Calmedor.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Calmedor.Localization;

namespace LoginView
{
    internal class LoginViewModel : ILoginViewModel, IErrorReporter
    {
        private bool isConnecting;

        private string username;
        private string errorText;

        private readonly ICommand commandSignUp;
        private readonly ICommand commandForgotPassword;
        private readonly ICommand commandCreateAccount;
        private readonly ICommand commandLogin;

        protected override void OnCommandBack()
        {
            this.BaseWindowVM.ShowPage(CalmeDorPages.Intro);
        }

        public ICommand CommandSignUp { get { return this.commandSignUp; } }
        public ICommand CommandForgotPassword { get { return this.commandForgotPassword; } }
        public ICommand CommandCreateAccount { get { return this.commandCreateAccount; } }
        public ICommand CommandLogin { get { return this.commandLogin; } }

        public virtual bool IsConnecting
        {
            get { return this.isConnecting; }
            private set { this.SetProperty(ref this.isConnecting, value); }
        }

        public virtual String ErrorText
        {
            get { return this.errorText; }
            private set { this.SetProperty(ref this.errorText, value); }
        }

        /// <summary>
        /// IsConnecting guards against re-entry, so a click made while a login is still awaited
        /// does nothing. The flag is cleared before the result is checked, so it ends false whether
        /// the login succeeded or failed.
        /// </summary>
        async Task btnLogin_Click(PasswordBox pb)
        {
            if (!this.IsConnecting)
            {
                this.IsConnecting = true;

                // Clears the previous message so that a stale error is not shown while the new
                // attempt runs.
                this.ErrorText = String.Empty;
                // The password is read from the PasswordBox's SecurePassword and turned into a
                // plain string with ToUnsecureString only for this call.
                var success = await this.Context.LoginManager.LoginByUsernameVersion2(this.Username, pb.SecurePassword.ToUnsecureString());
                this.IsConnecting = false;

                if (success)
                {
                    this.BaseWindowVM.ShowMainPage(true, true);
                }
                else
                    this.ErrorText = ResourceNames.UI_loginForm_Error.ToString();
            }
        }

        public String Username
        {
            get { return this.username; }
            set
            {
                this.username = value;
            }
        }

    }
}
