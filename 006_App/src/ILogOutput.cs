#nullable enable

#pragma warning disable
using System;
using System.Threading.Tasks;

/// <summary>
/// Represents logging facility.
/// </summary>
public interface ILogOutput
{
    /// <summary>
    /// This event raises when <see cref="ILogOutput"/> receives new line.
    /// </summary>
    event EventHandler<LogLineArgs>? OnAddLine;

    /// <summary>
    /// Enables logging output.
    /// </summary>
    /// <returns>
    /// Asynchronous operation.
    /// </returns>
    Task EnableLogOutputAsync();

    /// <summary>
    /// Disables logging output.
    /// </summary>
    void DisableLogOutput();

    /// <summary>
    /// Starts logging to new file
    /// </summary>
    void StartNewLoggingSession();
}
