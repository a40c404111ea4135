/*
 * Exception that keeps an inner error together with the command-line parameters in effect.
 */
using System;
using ComLib;
using vpnlib;

namespace CommandLineErrors
{
    class CommandLineException : Exception
    {
        private CommandLineParams info;

        public CommandLineException(string message, Exception inner, CommandLineParams info)
            : base(message, inner)
        {
            this.info = info;
        }

        /// <summary>
        /// Returns the parameters given to the constructor unchanged, null if null was passed.
        /// </summary>
        public CommandLineParams GetParameters()
        {
            return info;
        }
    }
}
