/*
 * Wraps a named logger so that creating and disposing it each write a debug message, with the text
 * looked up by numeric id; bootstrap initialization runs before the first lookup.
 */
using System.Runtime.CompilerServices;

namespace VpnReconnect.Logging
{
	internal sealed class DebugLogger : Nsj4torvEJtu1NwakL.ILogger2, Calmedor.Common.Logging.IDisposableLogger, System.IDisposable, Calmedor.Common.Logging.ILogger
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public DebugLogger(string name) : base(name)
		{
			DebugLogger.EnsureInitialized();
			// The base constructor has already run with name, so this message goes through the
			// named logger via the ILogger2 cast in LogDebug.
			DebugLogger.LogDebug(this, DebugLogger.GetResourceString(3074));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Dispose()
		{
			// Only writes a closing debug message; this method releases nothing itself.
			this.Debug((string)DebugLogger.GetResourceString(3092));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void EnsureInitialized()
		{
			Bootstrap.Bootstrap.nGeuhAEzcklgV();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetResourceString(int e)
		{
			return Resources.ResourceLookup.SFXNwNpRqI(e);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void LogDebug(object e, object o)
		{
			((Nsj4torvEJtu1NwakL.ILogger2)e).Debug((string)o);
		}
	}
}
