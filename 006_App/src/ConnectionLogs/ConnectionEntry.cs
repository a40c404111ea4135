/*
 * Holds one connection record (host, IP address, label and timestamp), with get/set method pairs
 * for all but the address, and renders it as one dash-separated line.
 */
using System;
using System.Net;

namespace ConnectionLogs
{
    class ConnectionEntry
    {
        private string _Host;
        public string GetHost()
        { return _Host; }
        public void SetHost(string value)
        { _Host = value; }

        public IPAddress IPAddress { get; set; }

        private string _Label;
        public string GetLabel()
        { return _Label; }
        public void SetLabel(string value)
        { _Label = value; }

        private DateTime _TimeStamp;
        public DateTime GetTimestamp()
        { return _TimeStamp; }
        public void SetTimestamp(DateTime value)
        { _TimeStamp = value; }

        public override string ToString()
        {
            // A null IPAddress, host or label leaves an empty segment between dashes, and the time
            // is shown as day.month.year with a 24-hour clock.
            return GetHost() + " - " + IPAddress?.ToString() + " - " + GetLabel() + " - " +
                   GetTimestamp().ToString("dd.MM.yyyy HH:mm:ss");
        }
    }
}
