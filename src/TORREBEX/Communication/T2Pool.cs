/*
 * A thread-safe FIFO pool with a size cap, shared by producers calling Push and consumers calling
 * Pop. All list changes happen under _monitor. An auto-reset event lets Pop wait up to a timeout
 * for the next item. Push disposes and rejects an item when the pool is full, and Clear disposes
 * every item left. Count mirrors the list size after each change.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TORREBEX.Communication
{
    internal class T2Pool<T> where T : IDisposable
    {  
        private List<T> _ItemList;
        private object _monitor = new object();
        /// <summary>
        /// Public, so outside code can also Set it and wake a waiting Pop.
        /// </summary>
        public AutoResetEvent _Event;
        /// <summary>
        /// Default cap of 1000; the second constructor replaces it.
        /// </summary>
        private int _maxCount = 1000;

        #region property
        private int count;
        /// <summary>
        /// A cached size updated inside the lock; the setter lets callers overwrite it, so GetCount
        /// is the value read from the list itself.
        /// </summary>
        public int Count
        {
            get { return count; }
            set { count = value; }
        }
        #endregion

        public T2Pool()
        {
            _ItemList = new List<T>();
            _Event = new AutoResetEvent(false);
        }

        public T2Pool(int maxCount)
        {
            _ItemList = new List<T>();
            _Event = new AutoResetEvent(false);
            _maxCount = maxCount;
        } 

        public int GetCount()
        {
            lock (_monitor)
            {
                return _ItemList.Count;
            }
        }

        /// <summary>
        /// With 5 items, Remove(3) leaves 2, taken from the front. Unlike Clear, the removed items
        /// are not disposed.
        /// </summary>
        public void Remove(int count)
        {
            lock (_monitor)
            {
                // Removes only when at least count items are present; with fewer, nothing is
                // removed.
                if (_ItemList.Count >= count)
                {
                    for (int i = 0; i < count; i++)
                    {
                        _ItemList.RemoveAt(0);
                    }
                }
                this.count = _ItemList.Count;
            }
        }

        /// <summary>
        /// Takes the oldest item at once if one is present. Otherwise, for timeOut above 0, it
        /// waits up to that many milliseconds for a Push signal and tries once more. It returns
        /// default(T) when the pool stays empty, when the wait times out, or when timeOut is 0 or
        /// negative.
        /// </summary>
        public T Pop(Int32 timeOut)
        {
            lock (_monitor)
            {
                if (_ItemList.Count > 0)
                {
                    T retItem = _ItemList[0];
                    _ItemList.RemoveAt(0);
                    this.count = _ItemList.Count;

                    return retItem;
                }
            }
            if (timeOut > 0)
            {
                if (_Event.WaitOne(timeOut, false))
                {
                    lock (_monitor)
                    {
                        if (_ItemList.Count > 0)
                        {
                            T retItem = _ItemList[0];
                            _ItemList.RemoveAt(0);
                            this.count = _ItemList.Count;
                            // Push signals only the first of several items, so the next waiting
                            // Pop is woken here.
                            if (_ItemList.Count > 0)
                            {
                                _Event.Set();
                            }
                            return retItem;
                        }
                    }
                }
                else
                {
                    return default(T);
                }
            }
            else
            {
                return default(T);
            }

            this.count = 0;
            return default(T);
        }

        /// <summary>
        /// Waits up to 100 ms.
        /// </summary>
        public T Pop()
        {
            return this.Pop(100);
        }

        /// <summary>
        /// Returns 0 on success or for a null item. Returns -6 when the pool already holds
        /// _maxCount items; the item is then disposed here and the caller must not use it again. An
        /// item already in the pool is not added twice but still returns 0.
        /// </summary>
        public int Push(T item)
        {
            if (item == null)
            {
                return 0;
            }

            lock (_monitor)
            {
                if (_ItemList.Count >= _maxCount)
                {
                    item.Dispose();
                    return -6;
                }
                if (!_ItemList.Contains(item))
                {
                    _ItemList.Add(item);
                }
                
                // Signals only when the pool goes from empty to one item, which wakes one waiting
                // Pop; that Pop wakes the next while items are left.
                if (_ItemList.Count == 1)
                {
                    _Event.Set();
                }
                this.count = _ItemList.Count;

                return 0;
            }
        }

        public Int32 Clear()
        {
            lock (_monitor)
            {
                // Count is reset even when the pool was already empty.
                this.count = 0;

                if (_ItemList.Count == 0)
                {
                    // -1 means the pool was already empty; 0 means items were cleared, and cleared
                    // items are disposed.
                    return -1;
                }
                foreach (T item in _ItemList)
                {
                    item.Dispose();
                }
                _ItemList.Clear();
            }
            return 0;
        }
    }
}
