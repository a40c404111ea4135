/*
 * Exception that carries only a message, with no inner exception.
 */
using System;
using Calmedor.VpnLib;

namespace FaultHandling
{
    class FaultException : Exception
    {
        public FaultException(string message)
            : base(message)
        {
        }
    }
}
