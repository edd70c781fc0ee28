// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Collections.Generic;
using System.Threading;

namespace TP.Library.Threading
{
    /// <summary>
    /// A thread-safe first-in first-out queue. Any thread may enqueue; the consumer waits on
    /// <see cref="DataAvailableEvent"/> and then drains with <see cref="Dequeue"/> until it
    /// returns null, since one signal may stand for several items.
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    public class ThreadQueue<T> where T : class
    {
        private readonly Queue<T> items = new Queue<T>();
        private readonly object sync = new object();
        private readonly AutoResetEvent dataAvailable = new AutoResetEvent(false);
        private readonly string name;
        private readonly ILostQueueItems lostQueueItems;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadQueue{T}"/> class without a name.
        /// </summary>
        public ThreadQueue()
            : this(string.Empty, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadQueue{T}"/> class.
        /// </summary>
        /// <param name="name">A name for diagnostics only.</param>
        public ThreadQueue(string name)
            : this(name, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadQueue{T}"/> class.
        /// </summary>
        /// <param name="name">A name for diagnostics only.</param>
        /// <param name="lostQueueItems">Told when items are discarded; may be null.</param>
        public ThreadQueue(string name, ILostQueueItems lostQueueItems)
        {
            this.name = name ?? string.Empty;
            this.lostQueueItems = lostQueueItems;
        }

        /// <summary>
        /// Gets the handle that is signalled by every <see cref="Enqueue"/>. It resets itself when
        /// a waiting thread is released.
        /// </summary>
        public WaitHandle DataAvailableEvent
        {
            get
            {
                return this.dataAvailable;
            }
        }

        /// <summary>
        /// Adds an item at the end of the queue and signals <see cref="DataAvailableEvent"/>.
        /// </summary>
        /// <param name="item">The item; must not be null, because null marks an empty queue.</param>
        public void Enqueue(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            lock (this.sync)
            {
                this.items.Enqueue(item);
            }

            this.dataAvailable.Set();
        }

        /// <summary>
        /// Takes the oldest item off the queue without blocking.
        /// </summary>
        /// <returns>The oldest item, or null when the queue is empty.</returns>
        public T Dequeue()
        {
            lock (this.sync)
            {
                return this.items.Count > 0 ? this.items.Dequeue() : null;
            }
        }

        /// <summary>
        /// Discards every queued item and reports how many were lost.
        /// </summary>
        public void Clear()
        {
            int lost;

            lock (this.sync)
            {
                lost = this.items.Count;
                this.items.Clear();
            }

            if (lost > 0 && this.lostQueueItems != null)
            {
                this.lostQueueItems.ItemsLost(this.name, lost);
            }
        }
    }
}
