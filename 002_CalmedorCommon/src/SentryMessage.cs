/*
 * Plain data holder for one log entry bound for Sentry: text, optional exception, level, extra
 * string pairs, fingerprint and event ID, with no validation and no defaults.
 */
using System;
using System.Collections.Generic;
using ComLib;

namespace Calmedor.Common
{
    public class SentryMessage
    {
        public string Message { get; set; }

        public Exception Exception { get; set; }

        public LogLevel Level { get; set; }

        public Dictionary<string, string> Extra { get; set; }

        public IList<string> Fingerprint { get; set; }

        public string EventId { get; set; }
    }
}
