/*
 * Keeps a capped, lock-guarded list of reusable disposable items and hands them out oldest first.
 * Release appends an item, or disposes it when the list is full, and sets ItemAvailable when the
 * list goes from empty to one item. AcquireWithTimeout takes from the front, or waits on that
 * event and then checks the list once more. ClearItems disposes the held items, while
 * DiscardOldest only drops them.
 */
using System;

using System.Collections.Generic;

namespace Pooling

{

    internal partial class ObjectPool<T> where T : IDisposable

    {

        /// <summary>
        /// Lock taken around each read or change of _items, so the list is never touched by two
        /// threads at once.
        /// </summary>
        private object _syncRoot ;



        /// <summary>
        /// Auto-reset, so one Set wakes at most one waiter; it is signalled when Release makes the
        /// list go from empty to one item, and again by a woken waiter that leaves items behind.
        /// </summary>
        public System.Threading.AutoResetEvent ItemAvailable ;



        /// <summary>
        /// Index 0 is the oldest release, so acquiring and DiscardOldest both remove from the front
        /// and shift the remaining items down.
        /// </summary>
        private List<T> _items ;



        /// <summary>
        /// Once the list holds this many items, Release disposes the incoming item instead of
        /// keeping it.
        /// </summary>
        private int _maxCount;



        /// <summary>
        /// Rewritten from the list size by the methods that change the list, but its getter and
        /// setter take no lock, so it can differ from GetItemCount.
        /// </summary>
        private int _availableCount ;



        public int GetAvailableCount() 

        {

            return _availableCount;

        }



        public void SetAvailableCount(int value)

        {

            _availableCount = value;

        }



        public ObjectPool()

        {

            this._syncRoot = new object();

            _maxCount = 1000;

            _items = new List<T>();

            this.ItemAvailable = new System.Threading.AutoResetEvent(false);

        }

        /// <summary>
        /// With a maxCount of zero or less, Count &gt;= _maxCount always holds, so every non-null
        /// Release disposes its item and returns -6.
        /// </summary>
        public ObjectPool(int maxCount)

        {

            this._syncRoot = new object();

            _maxCount = 1000;

            _items = new List<T>();

            this.ItemAvailable = new System.Threading.AutoResetEvent(false);

            _maxCount = maxCount;

        }

        public int GetItemCount()

        {

            lock (this._syncRoot)

            {

                return _items.Count;

            }

        }



        /// <summary>
        /// Dropped items are not disposed. Example: with five items held, DiscardOldest(3) leaves
        /// the two newest, and DiscardOldest(6) leaves all five.
        /// </summary>
        public void DiscardOldest(int count)

        {

            lock (this._syncRoot)

            {

                // Nothing is removed unless at least count items are held, so asking to drop all
                // of them empties the list.
                if (this._items.Count >= count)

                {

                    for (int i = 0; i < count; i++)

                    {

                        this._items.RemoveAt(0);

                    }

                }

                this._availableCount = this._items.Count;

            }

        }

        /// <summary>
        /// A timeout of zero or less never waits. A positive timeout waits up to that many
        /// milliseconds. If another caller empties the list between the signal and the lock, the
        /// result is default(T).
        /// </summary>
        public T AcquireWithTimeout(int timeout) 

        {

            T item;

            lock (this._syncRoot)

            {

                if (_items.Count > 0)

                {

                    item = this._items[0];

                    this._items.RemoveAt(0);

                    this._availableCount = this._items.Count;

                    return item;

                }

            }

            if (timeout <= 0)

            {

                return default(T);

            }

            if (this.ItemAvailable.WaitOne(timeout))

            {

                lock (this._syncRoot)

                {

                    if (this._items.Count > 0)

                    {

                        T waitedItem = this._items[0];

                        this._items.RemoveAt(0);

                        this._availableCount = this._items.Count;

                        // Release signals only the first of several items, so the next waiter is
                        // woken here.
                        if (this._items.Count > 0)

                        {

                            this.ItemAvailable.Set();

                        }

                        return waitedItem;

                    }

                }

            }

            else

            {

                return default(T);

            }

            // Reached only when the event fired but the list was empty by the time the lock was
            // taken.
            this._availableCount = 0;

            return default(T);

        }

        /// <summary>
        /// Waits at most 100 milliseconds, so callers must handle default(T).
        /// </summary>
        public T Acquire()

        {

            return this.AcquireWithTimeout(100);

        }

        /// <summary>
        /// Returns 0 for null or when the item is kept. Returns -6 after disposing the item when
        /// the list is full, so the caller must not reuse it. An item already held is not added a
        /// second time.
        /// </summary>
        public int Release(T item)

        {

            if (item == null)

                return 0;

            lock (this._syncRoot)

            {

                if (_items.Count >= _maxCount)

                {

                    item.Dispose();

                    return -6;

                }



                if (!this._items.Contains(item))

                {

                    this._items.Add(item);

                }

                if (_items.Count == 1)

                {

                    this.ItemAvailable.Set();

                }

                this._availableCount = _items.Count;

                return 0;

            }

        }



        public int ClearItems()

        {

            lock (this._syncRoot)

            {

                // Zeroed before the empty check, so it reads 0 on the -1 path too.
                this._availableCount = 0;

                if (this._items.Count == 0)

                {

                    // Returns -1 on an already empty pool; held items are disposed before they
                    // are dropped.
                    return -1;

                }

                foreach (T item in this._items)

                {

                    item.Dispose();

                }

                this._items.Clear();

            }

            return 0;

        }

    }

}
