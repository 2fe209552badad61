using System;
using System.Collections.Generic;
using System.Threading;

namespace Pooling
{
    /// <summary>
    /// FIFO pool: items are taken from the front and returned at the back, and at most maxSize are
    /// held.
    /// </summary>
    internal class ObjectPool<T> where T : IDisposable
    {
        private object syncRoot = new object();
        public AutoResetEvent ItemAvailable = new AutoResetEvent(false);
        private List<T> items = new List<T>();
        private int maxSize = 1000;
        private int count;

        public ObjectPool()
        {
        }

        public ObjectPool(int maxSize)
        {
            this.maxSize = maxSize;
        }

        public int Count
        {
            get { return count; }
            // Mirrors items.Count after each locked change, but it is read and written here
            // without the lock.
            set { count = value; }
        }

        public int Size()
        {
            lock (syncRoot)
            {
                return items.Count;
            }
        }

        public void Trim(int number)
        {
            lock (syncRoot)
            {
                // Removes the `number` oldest items only when more than that are held. For
                // example, with 5 held, Trim(3) leaves 2 and Trim(5) removes none. Removed items
                // are not disposed.
                if (items.Count > number)
                {
                    for (int i = 0; i < number; i++)
                    {
                        items.RemoveAt(0);
                    }
                }
                count = items.Count;
            }
        }

        public T AcquireWithTimeout(int timeout)
        {
            lock (syncRoot)
            {
                if (items.Count > 0)
                {
                    T item = items[0];
                    items.RemoveAt(0);
                    count = items.Count;
                    return item;
                }
            }
            // The wait happens outside the lock so Release can add an item. The event wakes one
            // waiter, and another caller may take the item first, which yields default(T).
            if (!ItemAvailable.WaitOne(timeout, false))
            {
                return default(T);
            }
            lock (syncRoot)
            {
                if (items.Count > 0)
                {
                    T item = items[0];
                    items.RemoveAt(0);
                    count = items.Count;
                    return item;
                }
            }
            count = 0;
            return default(T);
        }

        public T Acquire()
        {
            // Waits at most 100 ms.
            return AcquireWithTimeout(100);
        }

        public int Release(T item)
        {
            if (item == null)
            {
                return 0;
            }
            lock (syncRoot)
            {
                // A full pool disposes the incoming item and returns -6. This check runs before
                // the duplicate check.
                if (items.Count >= maxSize)
                {
                    item.Dispose();
                    return -6;
                }
                if (!items.Contains(item))
                {
                    items.Add(item);
                }
                // Signals only when the pool goes from empty to one item.
                if (items.Count == 1)
                {
                    ItemAvailable.Set();
                }
                count = items.Count;
                return 0;
            }
        }

        public int Clear()
        {
            lock (syncRoot)
            {
                count = 0;
                if (items.Count == 0)
                {
                    // Returns -1 when already empty. Cleared items are not disposed.
                    return -1;
                }
                items.Clear();
            }
            return 0;
        }
    }
}
