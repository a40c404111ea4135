/*
 * Immutable event data describing one connection target: its IP address, host name, region, ping
 * in milliseconds and score, all fixed when the object is built.
 */
using System;

namespace Networking
{
    class ConnectionEventArgs : System.EventArgs
    {
        private readonly string _ipAddress;
        private readonly string _hostName;
        private readonly float _pingMs;
        private readonly float _score;
        private readonly string _region;

        /// <summary>
        /// Arguments come in the order ip, host name, region, ping, score, which differs from the
        /// field order, so callers must pass region third.
        /// </summary>
        public ConnectionEventArgs(string ip, string hostName, string region, float pingMs, float score)
        {
            _ipAddress = ip;
            _hostName = hostName;
            _pingMs = pingMs;
            _score = score;
            _region = region;
        }

        #region Getters
        public string IPAddress
        {
            get
            {
                return _ipAddress;
            }
        }

        public string GetHostName()
        {
            return _hostName;
        }

        public float GetPingMs()
        {
            return _pingMs;
        }

        public float GetScore()
        {
            return _score;
        }

        public string GetRegion()
        {
            return _region;
        }
        #endregion
    }
}
