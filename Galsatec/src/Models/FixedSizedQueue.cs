/*
 * A concurrent queue that trims its oldest items whenever the count exceeds Size.
 */
using System.Collections.Concurrent;

namespace Galsatec.Models
{
    public class FixedSizedQueue<T> : ConcurrentQueue<T>
    {
        public int Size
        {
            get;
            private set;
        }

        private readonly object syncObject = new object();

        public FixedSizedQueue(int size)
        {
            Size = size;
        }

        /// <summary>
        /// Hides the base Enqueue, so trimming is skipped when the object is used through a
        /// ConcurrentQueue&lt;T&gt; reference.
        /// </summary>
        new public void Enqueue(T obj)
        {
            base.Enqueue(obj);
            lock (syncObject)
            {
                // With Size 3, a fourth Enqueue removes the oldest item.
                while (Count > Size)
                {
                    T outObj;
                    base.TryDequeue(out outObj);
                }
            }
        }
    }
}
