using System;

namespace Calmedor.VpnLib.Vpn
{
    public class VpnConnectException : Exception
    {
        public VpnConnectException(string c)
            : base(c)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException for callers.
        /// </summary>
        public VpnConnectException(string c, Exception d)
            : base(c, d)
        {
        }
    }
}
