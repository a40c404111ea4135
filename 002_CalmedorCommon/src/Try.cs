/*
 * Runs delegates while discarding any exception they throw.
 */
using System;

namespace Calmedor.Common
{
    public abstract class Try
    {
        public static void Catch(Action action)
        {
            try {
                action();
            }
            catch {}
        }

        /// <summary>
        /// Returns func's result, or defaultValue when func throws.
        /// </summary>
        public static T Catch<T>(Func<T> func, T defaultValue = default(T))
        {
            try {
                return func();
            }
            catch {
                return defaultValue;
            }
        }
    }
}
