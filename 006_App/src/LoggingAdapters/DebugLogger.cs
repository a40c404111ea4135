/*
 * Writes a debug line from a string resource when the logger is created and again when it is
 * disposed. The static helpers fetch resources by id and cast their object arguments back to the
 * base fallback logger.
 */
using Calmedor.Common.Logging;
using System;

namespace LoggingAdapters
{
    [Obsolete("Don't use it directly. Use factory instead.")]
    sealed class DebugLogger : FallbackLogging.FallbackSentryLogger, IDisposableLogger
    {
        public DebugLogger(string via)
            : base(via)
        {
            WriteDebug(this, GetResourceString(13880));
        }

        public void Dispose()
        {
            WriteDebug(this, ResourceLoader.StringResources.GetString(13898));
        }
        internal static object GetResourceString(int id)
        {
            return ResourceLoader.StringResources.GetString(id);
        }
        /// <summary>
        /// The target must be a FallbackSentryLogger and the message a string, or the casts throw.
        /// </summary>
        internal static void WriteDebug(object target, object message)
        {
            ((FallbackLogging.FallbackSentryLogger)target).Debug((string)message);
        }
    }
}
