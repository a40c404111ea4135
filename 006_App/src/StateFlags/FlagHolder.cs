namespace StateFlags
{
    /// <summary>
    /// Holds a single enabled flag
    /// </summary>
    internal class FlagHolder
    {
        /// <summary>
        /// Readonly, so the value set at construction stays fixed for the object's lifetime.
        /// </summary>
        private readonly bool _enabled;

        /// <summary>
        /// Constructor
        /// </summary>
        public FlagHolder(bool enabled)
        {
            _enabled = enabled;
        }

        /// <summary>
        /// Enabled flag
        /// </summary>
        public bool GetEnabled()
        {
            return _enabled;
        }
    }
}
