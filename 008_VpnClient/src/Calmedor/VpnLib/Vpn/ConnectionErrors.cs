using System;
using System.Collections.Generic;

namespace Calmedor.VpnLib.Vpn
{
    /// <summary>A server or protocol failure that carries details for the client's error report.</summary>
    public class ProtocolException : Exception
    {
        private readonly Dictionary<string, string> details;

        public ProtocolException(string message, Dictionary<string, string> details = null)
            : base(message)
        {
            this.details = details ?? new Dictionary<string, string>();
        }

        public Dictionary<string, string> GetErrorDetails() => details;
    }

    /// <summary>A connection attempt that did not finish in its time.</summary>
    public class ConnectTimeoutException : Exception
    {
        public ConnectTimeoutException(string message)
            : base(message)
        {
        }
    }
}
