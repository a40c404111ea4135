/*
 * Event arguments carrying two values of the same type, fixed at construction and read back
 * through GetFirst and GetSecond.
 */
using System;

namespace PairEvents
{
    internal class PairEventArgs<T> : EventArgs
    {
        private readonly T first;
        private readonly T second;

        public PairEventArgs(T first, T second)
        {
            this.first = first;
            this.second = second;
        }

        public T GetFirst()
        {
            return first;
        }

        public T GetSecond()
        {
            return second;
        }
    }
}
