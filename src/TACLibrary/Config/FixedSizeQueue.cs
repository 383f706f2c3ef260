using System.Collections.Generic;

namespace TACLibrary.Config
{
    /// <summary>
    /// Wrapper class to declare a queue with a fixed size property
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class FixedSizeQueue<T> : Queue<T>
    {
        private int _limit;

        public FixedSizeQueue(int limit) : base(limit)
        {
            this._limit = limit;
        }

        /// <summary>
        /// Hides rather than overrides Queue.Enqueue, so calls through a Queue&lt;T&gt; reference
        /// skip the limit. The oldest items are dropped first.
        /// </summary>
        public new void Enqueue(T obj)
        {
            // First, call the base class method...
            base.Enqueue(obj);

            // and then perform size check
            while (Count > _limit)
            {
                Dequeue();
            }
        }
    }
}
