/*
 * Immutable event data holding two values of the same type T, set once in the constructor and read
 * back through GetFirst and GetSecond.
 */
using System;

namespace PairEvents
{
    class PairEventArgs<T> : System.EventArgs
    {
        private readonly T _first;
        private readonly T _second;

        public PairEventArgs(T first, T second)
        {
            _first = first;
            _second = second;
        }

        public T GetFirst()
        {
            return _first;
        }

        public T GetSecond()
        {
            return _second;
        }
    }
}
