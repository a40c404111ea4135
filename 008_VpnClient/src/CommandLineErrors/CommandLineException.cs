/*
 * Exception that carries the command-line parameters it was thrown for, so a handler can read them
 * back through GetCommandLine.
 */
using System;

using Calmedor.ComLib;
using Calmedor.Common.Logging;

namespace CommandLineErrors
{
    class CommandLineException : Exception
    {
        private readonly CommandLineParams commandLine;

        public CommandLineException(CommandLineParams commandLine)
        {
            this.commandLine = commandLine;
        }

        public CommandLineParams GetCommandLine() => commandLine;

    }
}
