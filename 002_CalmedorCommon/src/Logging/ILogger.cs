/*
 * Declares a named logger with four severity methods and a way to derive disposable sub-loggers.
 */
using System;

namespace Calmedor.Common.Logging
{
	public interface ILogger
	{
		string Name { get; }

		void Debug(string message);

		void Info(string message);

		void Warn(string message);

		void Error(string message, Exception e = null);

		IDisposableLogger GetSubLogger(string subname);
	}
}
