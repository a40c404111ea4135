/*
 * Login screen binding contract: commands for login, sign-up, account creation, password recovery
 * and going back, plus the username, error text and connecting state.
 */
namespace App.Login
{
    public interface ILoginVM
    {
        System.Windows.Input.ICommand CommandForgotPassword { get; }

        System.Windows.Input.ICommand CommandCreateAccount { get; }
        System.Windows.Input.ICommand CommandLogin { get; }
        System.Windows.Input.ICommand CommandBack { get; }
        System.Windows.Input.ICommand CommandSignUp { get; }
        bool CanCommandBack { get; }
        bool IsConnecting { get; }

        string ErrorText { get; }

        string Username { get; set; }
    }
}
