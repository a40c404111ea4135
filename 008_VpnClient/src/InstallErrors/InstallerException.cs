/*
 * An exception that keeps the original error as its inner exception and exposes a
 * CommandLineParams value, read-only, describing a command to run.
 */
using System;
using Calmedor.ComLib;

namespace InstallErrors
{
    internal class InstallerException : Exception
    {
        private readonly CommandLineParams _commandLine;

        public InstallerException(string message, Exception innerException, CommandLineParams commandLine) : base(message, innerException)
        {
            // A null command line is stored as given.
            _commandLine = commandLine;
        }

        public CommandLineParams CommandLine
        {
            get { return _commandLine; }
        }
    }
}
