using System;

namespace Calmedor.Common.Logging
{
	/// <summary>
	/// A sub-logger whose scope ends when it is disposed.
	/// </summary>
	public interface IDisposableLogger : ILogger, IDisposable
	{
	}
}
