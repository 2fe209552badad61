using System;
using System.Collections.Generic;
using System.Threading;

namespace Pooling
{
    /// <summary>
    /// FIFO pool: items are taken from the front and returned at the back, and at most maxSize are
    /// held.
    /// </summary>
    internal partial class ObjectPool<T> where T : IDisposable
    {
        public int Count
        {
            get { return _availableCount; }
            // Mirrors items.Count after each locked change, but it is read and written here
            // without the lock.
            set { _availableCount = value; }
        }

        public int Size()
        {
            lock (_syncRoot)
            {
                return _items.Count;
            }
        }

        public void Trim(int number)
        {
            lock (_syncRoot)
            {
                // Removes the `number` oldest items only when at least that many are held. For
                // example, with 5 held, Trim(3) leaves 2 and Trim(5) removes all. Removed items
                // are not disposed.
                if (_items.Count >= number)
                {
                    for (int i = 0; i < number; i++)
                    {
                        _items.RemoveAt(0);
                    }
                }
                _availableCount = _items.Count;
            }
        }

        public int Clear()
        {
            lock (_syncRoot)
            {
                _availableCount = 0;
                if (_items.Count == 0)
                {
                    // Returns -1 when already empty. Cleared items are disposed.
                    return -1;
                }
                foreach (T item in _items)
                {
                    item.Dispose();
                }
                _items.Clear();
            }
            return 0;
        }
    }
}
