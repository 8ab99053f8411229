using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// A thread-safe double-ended queue: items can be put in front (stack-like) or at the back
    /// (queue-like) and are always taken from the front.
    /// </summary>
    public class ConcurrentStackQueue<T>
    {
        private readonly LinkedList<T> _items = new LinkedList<T>();

        public bool IsEmpty
        {
            get
            {
                lock (_items)
                {
                    return _items.Count == 0;
                }
            }
        }

        public void AddFirst(T item)
        {
            lock (_items)
            {
                _items.AddFirst(item);
            }
        }

        /// <summary>
        /// Puts the sequence in front of the queue, keeping its own order.
        /// </summary>
        public void AddFirst(IEnumerable<T> items)
        {
            lock (_items)
            {
                LinkedListNode<T> last = null;
                foreach (var item in items)
                {
                    last = last == null ? _items.AddFirst(item) : _items.AddAfter(last, item);
                }
            }
        }

        public void AddLast(T item)
        {
            lock (_items)
            {
                _items.AddLast(item);
            }
        }

        public void AddLast(IEnumerable<T> items)
        {
            lock (_items)
            {
                foreach (var item in items)
                {
                    _items.AddLast(item);
                }
            }
        }

        /// <summary>
        /// Takes the first item, or default(T) when the queue is empty.
        /// </summary>
        public T Dequeue()
        {
            lock (_items)
            {
                if (_items.Count == 0)
                {
                    return default(T);
                }
                var item = _items.First.Value;
                _items.RemoveFirst();
                return item;
            }
        }

        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
            }
        }
    }
}
