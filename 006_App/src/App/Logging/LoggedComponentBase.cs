using Calmedor.Common.Logging;

namespace App.Logging
{
    /// <summary>
    /// Base class for components that carry an application context and a logger
    /// </summary>
    /// <remarks>
    /// This class provides access to the application context of the component (<see cref="global::AppContext"/>)
    /// and a logger for the component (specified by the constructor parameter).
    /// </remarks>
    internal abstract class LoggedComponentBase
    {
        /// <summary>
        /// The application context
        /// </summary>
        private readonly global::AppContext applicationContext;

        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="appContext">
        /// The application context
        /// </param>
        /// <param name="loggerName">
        /// The logger name is the identifier for the logger.
        /// </param>
        protected LoggedComponentBase(global::AppContext appContext, string loggerName)
        {
            // The context is stored before the logger-name check, so every component keeps it
            // whether or not it gets a logger.
            this.applicationContext = appContext;

            // A null or empty logger name skips logger creation, so the logger stays null and
            // GetLogger returns null.
            if (string.IsNullOrEmpty(loggerName))
                return;

            // The logger returned by LoggerFactory must also implement Logging.ILogConfiguration;
            // otherwise this cast throws and construction fails.
            this.logger = LoggerFactory.Get(loggerName);
            ((global::Logging.ILogConfiguration)this.logger).AppContext = appContext;
        }

        /// <summary>
        /// Gets the application context
        /// </summary>
        /// <returns>
        /// The application context
        /// </returns>
        protected global::AppContext GetAppContext()
        {
            return this.applicationContext;
        }

        /// <summary>
        /// Gets the logger
        /// </summary>
        /// <returns>
        /// The logger
        /// </returns>
        protected ILogger GetLogger()
        {
            // May be null when no logger name was given; derived classes must check before
            // logging.
            return this.logger;
        }
    }
}
