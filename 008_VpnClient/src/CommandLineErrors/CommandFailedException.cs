/*
 * Exception that keeps the parsed command-line parameters of a failed command alongside its
 * message and cause.
 */
using System;
using Calmedor.ComLib;

namespace CommandLineErrors
{
	internal class CommandFailedException : Exception
	{
		/// <summary>
		/// Kept as passed in, so it may be null.
		/// </summary>
		private readonly CommandLineParams parameters;

		public CommandFailedException(string message, Exception innerException, CommandLineParams parameters)
			: base(message, innerException)
		{
			this.parameters = parameters;
		}

		public CommandLineParams Parameters
		{
			get { return parameters; }
		}
	}
}
