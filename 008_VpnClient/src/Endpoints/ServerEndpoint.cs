/*
 * Holds one server's host, port and encryption flag as read-only values that are fixed when the
 * object is constructed and returned unchanged by the accessor methods.
 */
namespace Endpoints
{
    internal class ServerEndpoint
    {
        private readonly bool isEncrypted;
        private readonly int port;
        private readonly string host;

        /// <summary>
        /// Stores the arguments as given, without checking the host for null or the port's range.
        /// </summary>
        public ServerEndpoint(bool isEncrypted, string host, int port)
        {
            this.isEncrypted = isEncrypted;
            this.host = host;
            this.port = port;
        }

        public bool IsEncrypted()
        {
            return isEncrypted;
        }

        public int Port()
        {
            return port;
        }

        public string Host()
        {
            return host;
        }
    }
}
