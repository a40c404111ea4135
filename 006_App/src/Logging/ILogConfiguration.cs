/*
 * Logger contract that adds write-only settings for the app context and LogToSentryOnNullLog.
 */
namespace Logging {
    using Calmedor.Common.Logging;
    using JkFl4rTIYogoAE2QbtN;
    using SharpRaven.Data;

    internal interface ILogConfiguration : ILogger {
        AppContext AppContext { set; }
        bool LogToSentryOnNullLog { set; }
    }
}
