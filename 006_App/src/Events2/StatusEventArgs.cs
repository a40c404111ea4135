/*
 * Event data carrying a ProtocolType status fixed at construction and an enabled flag that starts
 * false and can be changed afterwards through SetEnabled.
 */
using Protocols;
using System;

namespace Events2
{
    class StatusEventArgs : System.EventArgs
    {
        private readonly ProtocolType _status;
        private bool _enabled;

        public StatusEventArgs(ProtocolType status)
        {
            _status = status;
        }

        public ProtocolType GetStatus()
        {
            return _status;
        }

        public bool GetEnabled()
        {
            return _enabled;
        }

        public void SetEnabled(bool value)
        {
            _enabled = value;
        }
    }
}
