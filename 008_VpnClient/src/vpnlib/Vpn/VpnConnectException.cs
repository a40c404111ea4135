/*
 * An exception type for failed VPN connections, holding a message and, optionally, the exception
 * that caused it.
 */
using System;

namespace Calmedor.VpnLib.Vpn
{
    public class VpnConnectException : Exception
    {
        public VpnConnectException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Pass the underlying failure here so callers can read its details through InnerException.
        /// </summary>
        public VpnConnectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
