/*
 * Exception that carries a message plus a settable flag, which this class only stores.
 */
namespace Errors
{
    internal class ConfigException : System.Exception
    {
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        private bool isFlagged;

        public ConfigException(string message)
            : base(message)
        {
        }

        public bool IsFlagged
        {
            get
            {
                return isFlagged;
            }
            set
            {
                isFlagged = value;
            }
        }
    }
}
