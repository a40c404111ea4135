/*
 * Represents one serializable log record, stamped with local time when built in code. It renders
 * the record as one line made of the UTC time, a short level tag, the logger name if there is one,
 * and the message.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;
using JetBrains.Annotations;

namespace Calmedor.ComLib
{
    [DataContract]
    public class LogEntry
    {
        public LogEntry()
        {
            // Deserialization skips constructors, so a received entry keeps the sender's
            // timestamp.
            DateTime = DateTime.Now;
        }

        [DataMember]
        public DateTime DateTime { get; set; }

        [DataMember]
        [NotNull]
        public string Message { get; set; }

        [DataMember]
        public LogLevel Level { get; set; }

        [DataMember]
        [NotNull]
        public string Source { get; set; }

        [DataMember]
        [NotNull]
        public string LoggerName { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The local stamp is converted to UTC and printed in the invariant pattern MM/dd/yyyy
            // HH:mm:ss, so the line reads the same under any culture.
            sb.Append(DateTime.ToUniversalTime().ToString(CultureInfo.InvariantCulture));
            sb.AppendFormat(" [{0}]", LevelToString());
            // A blank or whitespace logger name is left out instead of printing empty brackets.
            if (!string.IsNullOrWhiteSpace(LoggerName))
                sb.AppendFormat(" [{0}]", LoggerName);
            sb.AppendFormat(" {0}", Message);

            // Trim removes the trailing space left by " {0}" when Message is null or empty.
            return sb.ToString().Trim();
        }

        private string LevelToString()
        {
            // Warn shares Warning's value and prints WRN. Trace and None fall back to their names,
            // and an unnamed value such as 7 prints as "7".
            switch (Level)
            {
                case LogLevel.Debug:
                    return "DBG";
                case LogLevel.Info:
                    return "INF";
                case LogLevel.Warning:
                    return "WRN";
                case LogLevel.Error:
                    return "ERR";
                default:
                    return Level.ToString();
            }
        }
    }
}
