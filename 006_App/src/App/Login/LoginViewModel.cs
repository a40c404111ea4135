/*
 * Backs a WPF sign-in page. The username and the PasswordBox, passed as the command parameter, are
 * handed to Context.LoginManager through E31zYLaSeH, with the manager cast to IAuthService.
 * IsConnecting is the shared state: LoginAsync holds it true for the length of the call, and the
 * nested handlers check it before acting. On success the main page is shown; on a false result or
 * an exception, ErrorText gets a localized message. Minimize and Close requests go out as messages
 * through the IMessenger that Context.TaNpWSkm5E returns.
 */
using System;
using System.Threading.Tasks;

using Calmedor.Common;
using Calmedor.Localization;
using System.Windows.Controls;

namespace App.Login {
    internal class LoginViewModel:ViewModelBase, ILoginView {
        private bool isConnecting;
        private object errorText;
        private readonly System.Windows.Input.ICommand commandSignUp;
        private readonly System.Windows.Input.ICommand commandForgotPassword;
        private readonly System.Windows.Input.ICommand commandCreateAccount;
        private readonly System.Windows.Input.ICommand commandLogin;

        protected override void OnCommandBack() {
            BaseWindowVM.ShowPage(PageId.DEFAULT_WINDOW, null);
        }

        private async Task LoginAsync(PasswordBox pb) {

            // Drops a repeated attempt, because the flag is set before the first await, so a click
            // that arrives during a pending call returns here.
            if(IsConnecting) {
                return;
            }

            IsConnecting = true;
            // Clears the message from an earlier failed attempt so that only the current outcome
            // is shown.
            ErrorText = "";

            bool loggedIn;
            try {
                loggedIn = await ((IAuthService)Context.LoginManager).E31zYLaSeH(Username, pb.SecurePassword.ToUnsecureString());
            } catch(Exception) {
                loggedIn = false;
            }
            // Reset before branching so the flag is cleared on both success and failure; a thrown
            // sign-in call is treated as a failure.
            IsConnecting = false;

            if(loggedIn) {
                BaseWindowVM.ShowMainPage(true, true);
            } else {
                ErrorText = ResourceNames.UI_loginForm_Error.ToString();
            }
        }

        /// <summary>
        /// Only LoginAsync changes this value, since the setter is private.
        /// </summary>
        public virtual bool IsConnecting {
            get {
                return isConnecting;
            }
            private set {
                SetProperty(ref isConnecting, value, "IsConnecting", null);
            }
        }

        /// <summary>
        /// The backing field is typed object, so the getter casts it to string.
        /// </summary>
        public virtual string ErrorText {
            get {
                return (string)errorText;
            }
            set {
                SetProperty(ref errorText, value, "ErrorText", null);
            }
        }

        public System.Windows.Input.ICommand CommandSignUp {
            get {
                return commandSignUp;
            }
        }

        public System.Windows.Input.ICommand CommandForgotPassword {
            get {
                return commandForgotPassword;
            }
        }

        public System.Windows.Input.ICommand CommandCreateAccount {
            get {
                return commandCreateAccount;
            }
        }

        public System.Windows.Input.ICommand CommandLogin {
            get {
                return commandLogin;
            }
        }

        private string username;
        public string Username {
            get {
                return username;
            }
            set {
                username = value;
            }
        }

        private sealed class CommandHandlers {
            public LoginViewModel owner;
            public IMainNavigator navigator;

            internal void SendContextMessage(object parameter) {
                ((IMessenger)owner.Context.TaNpWSkm5E()).EYsb6HkY1mN(MessageType.Minimize, null);
            }

            /// <summary>
            /// Ignored while a sign-in is pending, so the page is not left in the middle of the
            /// call.
            /// </summary>
            internal void OnBackCommand(object parameter) {
                if(!owner.IsConnecting) {
                    navigator.ShowPage(PageId.DEFAULT_WINDOW, null);
                }
            }

            /// <summary>
            /// async void because command handlers return void; a failing sign-in call is handled
            /// inside LoginAsync.
            /// </summary>
            internal async void OnLoginClicked(object passwordBox) {
                // A null parameter gets past the cast and then fails at pb.SecurePassword inside
                // LoginAsync's try block, so it ends as an ordinary login error.
                await owner.LoginAsync((PasswordBox)passwordBox);
            }

            internal void OnCloseRequested(object parameter) {
                ((IMessenger)owner.Context.TaNpWSkm5E()).EYsb6HkY1mN(MessageType.Close, null);
            }
        }
    }
}
