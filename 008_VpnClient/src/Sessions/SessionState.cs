/*
 * Keeps one session's authentication handler, its label and four status flags in private fields
 * with paired getters and setters. Every field starts at its type's default, such as a null label
 * and false flags, until a setter runs.
 */
using Calmedor.VpnLib.Vpn.Ras;

namespace Sessions
{
    internal class SessionState
    {
        private AuthenticationMode handler;
        private string label;
        private bool isEnabled;
        private bool isVisible;
        /// <summary>
        /// The pending and active flags are independent: no setter clears one when the other is
        /// set, so both can be true at once.
        /// </summary>
        private bool isPending;
        private bool isActive;

        public AuthenticationMode Handler()
        {
            return handler;
        }

        public void SetHandler(AuthenticationMode value)
        {
            handler = value;
        }

        public string Label()
        {
            return label;
        }

        /// <summary>
        /// Accepts null, in which case Label() returns null.
        /// </summary>
        public void SetLabel(string value)
        {
            label = value;
        }

        public bool IsEnabled()
        {
            return isEnabled;
        }

        public void SetEnabled(bool value)
        {
            isEnabled = value;
        }

        public bool IsVisible()
        {
            return isVisible;
        }

        public void SetVisible(bool value)
        {
            isVisible = value;
        }

        public bool IsPending()
        {
            return isPending;
        }

        public void SetPending(bool value)
        {
            isPending = value;
        }

        public bool IsActive()
        {
            return isActive;
        }

        public void SetActive(bool value)
        {
            isActive = value;
        }
    }
}
