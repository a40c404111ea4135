/*
 * A logger for a scoped piece of work: it writes a Debug entry when created and another when
 * disposed, through the inherited queued path.
 */
using Calmedor.Common.Logging;
using System;

namespace Calmedor.Common.Logging.Implementation
{
  [Obsolete("Don't use it directly. Use factory instead.")]
  internal class SubLogger : 
    QueuedLogger,
    IDisposableLogger,
    IDisposable,
    ILogger
  {
    public SubLogger(string name)
      : base(name)
    {
      this.Debug(HiddenStrings.StringResources.GetString(1960));
    }

    public void Dispose() => this.Debug(HiddenStrings.StringResources.GetString(1978));
  }
}
