/*
 * Immutable event data that pairs a label with an enabled flag, both fixed by the constructor and
 * readable only through getters.
 */
using System;

namespace Events
{
    public class ValueChangedEventArgs : EventArgs
    {
        private readonly string label;
        private readonly bool isEnabled;

        /// <summary>
        /// No argument is checked, so a null label is stored and returned as given.
        /// </summary>
        public ValueChangedEventArgs(string label, bool isEnabled)
        {
            this.label = label;
            this.isEnabled = isEnabled;
        }

        public string Label
        {
            get { return label; }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
        }
    }
}
