/*
 * Exception that holds the CommandLineParams it was built with, for the catching code to read
 * back.
 */
using ComLib;
using System;

namespace CommandLineErrors
{
    class CommandLineException : Exception
    {
        private CommandLineParams parameters;

        /// <summary>
        /// No message is passed on, so Message gives the default Exception text.
        /// </summary>
        public CommandLineException(CommandLineParams c)
            : base()
        {
            parameters = c;
        }

        public CommandLineParams Parameters
        {
            get { return parameters; }
        }
    }
}
