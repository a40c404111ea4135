namespace Calmedor.ComLib
{
    /// <summary>
    /// Ordered from least to most severe; LogEntry maps each one to a short code.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,

        // Names that other versions of the code use: Trace below Debug, None above every level.
        Trace = -1,
        None = 4,
        Warn = Warning
    }
}
