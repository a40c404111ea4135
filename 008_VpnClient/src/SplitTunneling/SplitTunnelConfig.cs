using System.Net;
using Calmedor.ComLib;

namespace SplitTunneling
{
    /// <summary>
    /// Holds both address lists and the mode together; nothing here checks that the lists agree
    /// with the mode or with each other.
    /// </summary>
    internal class SplitTunnelConfig
    {
        private IPAddress[] includedAddresses;

        private IPAddress[] excludedAddresses;

        private SplitTunnelMode tunnelMode;

        /// <summary>
        /// The setter stores the caller's array reference, so later changes to that array show
        /// through this property.
        /// </summary>
        public IPAddress[] IncludedAddresses
        {
            get
            {
                return includedAddresses;
            }
            set
            {
                includedAddresses = value;
            }
        }

        public IPAddress[] ExcludedAddresses
        {
            get
            {
                return excludedAddresses;
            }
            set
            {
                excludedAddresses = value;
            }
        }

        public SplitTunnelMode TunnelMode
        {
            get
            {
                return tunnelMode;
            }
            set
            {
                tunnelMode = value;
            }
        }
    }
}
