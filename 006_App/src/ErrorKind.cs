#pragma warning disable
/// <summary>Represents an error which occurred while posting a ticket.</summary>
enum ErrorKind
{
    /// <summary>
    /// Starts at 1, so the default value 0 is not a named kind.
    /// </summary>
    InvalidRequest = 1,
    /// <summary>An issue within the core.</summary>
    Api,
    Validation
}
