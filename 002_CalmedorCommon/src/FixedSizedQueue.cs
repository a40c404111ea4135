/*
 * A queue for concurrent use, capped at a maximum count: each Enqueue adds the item, then drops
 * the oldest items until the count is within the limit. Enumeration runs over a snapshot of the
 * underlying ConcurrentQueue.
 */
namespace Calmedor.Common
{
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    public class FixedSizedQueue<T> : IEnumerable<T>
    {
        #region Properties

        private readonly int limit;

        private readonly ConcurrentQueue<T> queue;

        #endregion

        #region Lock objects

        private readonly object lockObject;

        #endregion

        /// <summary>
        /// The default limit of int.MaxValue leaves the queue effectively unbounded.
        /// </summary>
        public FixedSizedQueue(int limit = int.MaxValue)
        {
            this.queue = new ConcurrentQueue<T>();
            this.lockObject = new object();
            this.limit = limit;
        }

        public void Enqueue(T item)
        {
            this.queue.Enqueue(item);
            // With a limit of 3, a fourth Enqueue makes the count 4 and the loop removes the
            // oldest item. A limit of 0 or less empties the queue each time.
            lock (this.lockObject)
            {
                while (this.queue.Count > this.limit && this.queue.TryDequeue(out T dequeued))
                {
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
