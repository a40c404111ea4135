#pragma warning disable
/// <summary>
/// Represents various errors that API can produce.
/// </summary>
enum SignupError
{
    /// <summary>
    /// Value 2 is not assigned, so numeric codes jump from AlreadyHasCredentials to
    /// InvalidUsername.
    /// </summary>
    InvalidRequest = 0,

    /// <summary>
    /// User already has credentials.
    /// </summary>
    AlreadyHasCredentials,
    /// <summary>
    /// Explicit values keep numbering stable; InvalidPassword and InvalidEmail follow as 4 and 5.
    /// </summary>
    InvalidUsername = 3,

    /// <summary>
    /// The password doesn't meet our requirements.
    /// </summary>
    InvalidPassword,

    /// <summary>
    /// The email is incorrect or already taken.
    /// </summary>
    InvalidEmail,
    Unknown = 99
}
