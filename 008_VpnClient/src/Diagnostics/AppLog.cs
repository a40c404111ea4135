/*
 * Holds one shared logger built from two string table entries.
 */
using Calmedor.Common.Logging;

namespace Diagnostics
{
    internal abstract class AppLog
    {
        private static readonly Logger Log = new Logger(StringTable.GetString(17502), StringTable.GetString(1154));
    }
}
