namespace ComLib
{
    /// <summary>
    /// Ordered from least to most severe; LogEntry maps each one to a short code.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
