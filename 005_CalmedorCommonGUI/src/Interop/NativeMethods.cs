/*
 * Wraps Windows calls for stock icon lookup from Shell32 and for the thread execution state, which
 * keeps the system awake or lets it sleep again.
 */
using System.Runtime.InteropServices;

namespace Calmedor.Common.GUI.Interop {
    public abstract class NativeMethods {
        [DllImport("Shell32.dll", EntryPoint = "SHGetStockIconInfo")]
        internal static extern int SHGetStockIconInfo(StockIconId iconId, StockIconOptions options, ref StockIconInfo info);
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState state);
        public static void PreventSleep() {
            // EsContinuous makes the request last until the next call, so AllowSleep must follow
            // to clear the system-required flag.
            SetThreadExecutionState(ExecutionState.EsSystemRequired | ExecutionState.EsContinuous);
        }

        public static void AllowSleep() {
            SetThreadExecutionState(ExecutionState.EsContinuous);
        }
    }
}
