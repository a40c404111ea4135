using System;
using vpnlib;

namespace FaultHandling
{
    /// <summary>
    /// Raised for general faults; carries only a message.
    /// </summary>
    class FaultException : Exception
    {
        public FaultException(string b)
            : base(b)
        {
        }
    }
}
