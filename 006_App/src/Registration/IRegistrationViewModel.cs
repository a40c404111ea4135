/*
 * Registration form contract: username and email inputs, per-field error flags and texts, busy,
 * fatal-error and congratulations states, and close and set-credentials commands.
 */
namespace Registration {
    using System.Windows.Input;

    public interface IRegistrationViewModel {
        string Username { get; set; }
        string Email { get; set; }
        bool HasUsernameError { get; }
        string UsernameError { get; }
        bool HasEmailError { get; }
        string EmailError { get; }
        bool HasEmail { get; }
        bool HasPasswordError { get; }
        /// <summary>
        /// PasswordError has a setter, but the username and email error texts are read-only.
        /// </summary>
        string PasswordError { get; set; }
        bool IsBusy { get; }
        ICommand CommandClose { get; }
        ICommand CommandSetCredentials { get; }
        bool ShowInputs { get; }
        bool HasFatalError { get; }
        bool Congratulations { get; }
    }
}
