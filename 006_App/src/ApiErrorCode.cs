/// <summary>
/// Numbered API error codes; 2 is unassigned, and Unknown is 99.
/// </summary>
internal enum ApiErrorCode
{
    InvalidRequest = 0,
    AlreadyHasCredentials = 1,
    InvalidUsername = 3,
    InvalidPassword = 4,
    InvalidEmail = 5,
    Unknown = 99
}
