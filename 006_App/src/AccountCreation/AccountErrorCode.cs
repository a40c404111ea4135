/*
 * Error codes for account creation, numbered 0, 1, 3–5 and 99.
 */
namespace AccountCreation {
    internal enum AccountErrorCode {
        InvalidRequest,

        AlreadyHasCredentials,

        InvalidUsername = 3,

        InvalidPassword,

        InvalidEmail,

        Unknown = 99
    }
}
