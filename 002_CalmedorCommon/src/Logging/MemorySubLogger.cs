using System;

namespace Calmedor.Common.Logging
{
    /// <summary>
    /// The sub-logger MemoryLogger hands out: it logs through the same worker under its own name.
    /// </summary>
    [Obsolete("Don't use it directly. Use factory instead.")]
    internal class MemorySubLogger : MemoryLogger, IDisposableLogger
    {
        public MemorySubLogger(string name)
            : base(name)
        {
        }

        public void Dispose()
        {
        }
    }
}
