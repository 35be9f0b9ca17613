using System.Collections.Generic;
using System.Threading;

namespace Core
{
    /// <summary>
    /// An unbounded queue, guarded by a monitor, where the consumer takes every queued item at
    /// once. Enqueueing never blocks on the queue's length, because a WorkThread also enqueues from
    /// its own thread, which is the only consumer. Instead a warning is logged each time the length
    /// rises above the warning threshold.
    /// </summary>
    public class BlockingQueue<T>
    {
        private readonly object _lock = new object();
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly int _warningThreshold;
        private readonly ILogging _logger;

        /// <param name="warningThreshold">The queue length above which a warning is logged.</param>
        /// <param name="logger">Receives the warning; may be null.</param>
        public BlockingQueue(int warningThreshold, ILogging logger)
        {
            _warningThreshold = warningThreshold;
            _logger = logger;
        }

        public int BlockingCount
        {
            get { lock (_lock) return _queue.Count; }
        }

        public void BlockingEnqueue(T item)
        {
            int count;
            lock (_lock)
            {
                _queue.Enqueue(item);
                count = _queue.Count;
                Monitor.PulseAll(_lock);
            }

            // The count grows one item at a time and drops to zero when drained, so this warns once
            // each time the threshold is crossed.
            if (count == _warningThreshold + 1 && _logger != null)
            {
                _logger.LogWarn("blocking queue holds {0} items, more than {1}; the consumer is falling behind", count, _warningThreshold);
            }
        }

        /// <summary>
        /// Waits until at least one item is queued, then removes and returns all of them in order.
        /// </summary>
        public T[] BlockingDequeueAll()
        {
            lock (_lock)
            {
                while (0 == _queue.Count)
                {
                    Monitor.Wait(_lock);
                }

                T[] items = _queue.ToArray();
                _queue.Clear();
                return items;
            }
        }

        /// <summary>
        /// Removes and returns whatever is queued, possibly nothing, without waiting.
        /// </summary>
        public IEnumerable<T> NonBlockingDequeueAll()
        {
            lock (_lock)
            {
                T[] items = _queue.ToArray();
                _queue.Clear();
                return items;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _queue.Clear();
            }
        }
    }
}
