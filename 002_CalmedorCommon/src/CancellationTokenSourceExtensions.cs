/*
 * Cancels a token source without throwing: a null source is ignored, and the
 * ObjectDisposedException that Cancel raises on a disposed source is swallowed.
 */
namespace Calmedor.Common
{
    using System;
    using System.Threading;

    public static class CancellationTokenSourceExtensions
    {
        public static void CancelSafe(this CancellationTokenSource source)
        {
            if (source == null)
            {
                return;
            }
            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
