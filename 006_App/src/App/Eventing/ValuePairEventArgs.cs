/*
 * Carries two values of the same type for an event, fixed at construction and read back through
 * GetFirst and GetSecond.
 */
using System;

namespace App.Eventing
{
    internal class ValuePairEventArgs<T> : EventArgs
    {
        private readonly T _first;
        private readonly T _second;

        public ValuePairEventArgs(T first, T second)
        {
            _first = first;
            _second = second;
        }

        public T GetFirst() => _first;

        public T GetSecond() => _second;
    }
}
