using System;

namespace Calmedor.Common.Logging
{
	/// <summary>
	/// Drops every message; LoggerFactory hands it out until a Creator is set.
	/// </summary>
	public class VoidLogger : IDisposableLogger
	{
		public string Name => string.Empty;

		public void Debug(string message)
		{
		}

		public void Info(string message)
		{
		}

		public void Warn(string message)
		{
		}

		public void Error(string message, Exception e = null)
		{
		}

		public IDisposableLogger GetSubLogger(string subname) => this;

		public void Dispose()
		{
		}
	}
}
