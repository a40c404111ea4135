/*
 * Holds the data for one message to report: its text, an optional exception, a severity level,
 * extra key-value pairs, a fingerprint list and an event identifier. Each is a plain get/set
 * property over a private field, with no validation or defaulting.
 */
using Calmedor.ComLib;
using System;
using System.Collections.Generic;

namespace Calmedor.Common.Sentry
{
    public class SentryMessage
    {
        private string _message;
        private Exception _exception;
        private LogLevel _level;
        private Dictionary<string, string> _extra;
        private IList<string> _fingerprint;
        private string _eventId;

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        public Exception Exception
        {
            get
            {
                return _exception;
            }
            set
            {
                _exception = value;
            }
        }

        public LogLevel Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
            }
        }

        /// <summary>
        /// The setter stores the caller's dictionary reference as given. Null is kept, and no copy
        /// is made, so the caller's later changes show through.
        /// </summary>
        public Dictionary<string, string> Extra
        {
            get
            {
                return _extra;
            }
            set
            {
                _extra = value;
            }
        }

        /// <summary>
        /// As with Extra, the list reference is stored unchanged, and null is allowed.
        /// </summary>
        public IList<string> Fingerprint
        {
            get
            {
                return _fingerprint;
            }
            set
            {
                _fingerprint = value;
            }
        }

        public string EventId
        {
            get
            {
                return _eventId;
            }
            set
            {
                _eventId = value;
            }
        }

        /// <summary>
        /// Leaves every field at the default for its type, so the reference-typed properties start
        /// as null.
        /// </summary>
        public SentryMessage()
        {
        }
    }
}
