/*
 * Collects mutable connection options: a session object, a redial pause and count, an address and
 * a protocol, each read and written through its own getter and setter pair. Nothing is set at
 * construction, so callers must assign values before reading them.
 */
using Calmedor.ComLib;
using Sessions;

namespace Networking
{
    internal class ConnectionSettings
    {
        /// <summary>
        /// Holds a reference to a SessionState object, so changes made through either holder show
        /// up in both.
        /// </summary>
        private SessionState session;
        private int redialPause;
        private int redialCount;
        private string address;
        private VpnProtocol protocol;

        public SessionState Session()
        {
            return session;
        }

        public void SetSession(SessionState value)
        {
            session = value;
        }

        public int RedialPause()
        {
            return redialPause;
        }

        public void SetRedialPause(int value)
        {
            redialPause = value;
        }

        public int RedialCount()
        {
            return redialCount;
        }

        public void SetRedialCount(int value)
        {
            redialCount = value;
        }

        public string Address()
        {
            return address;
        }

        public void SetAddress(string value)
        {
            address = value;
        }

        public VpnProtocol Protocol()
        {
            return protocol;
        }

        public void SetProtocol(VpnProtocol value)
        {
            protocol = value;
        }
    }
}
