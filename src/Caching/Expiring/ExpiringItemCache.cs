/*
 * Holds TrafficCounters items until a per-item delay passes, then hands the expired ones to
 * RemoveExpiredHandler in batches. Add stamps each item with a due slot and files it in a
 * TimeBucket keyed by a coarser bucket number; inside a bucket and in the itemsById index, items
 * are keyed by GetBytesReceived. Each interval a System.Timers.Timer sets an AutoResetEvent, and
 * the background release thread then drains the buckets whose key is at or before the current one.
 * Nothing expires until Start has run. Wherever both locks are held, bucketsLock is taken before a
 * bucket's SyncRoot.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using Statistics;
using App.Units;

namespace Caching.Expiring {
    internal class ExpiringItemCache {
        /// <summary>
        /// Ordered by bucket key, so Keys[0] is always the earliest bucket, which is the one
        /// TakeExpired checks first.
        /// </summary>
        private SortedList<long, TimeBucket> buckets;
        private object bucketsLock;

        /// <summary>
        /// Maps GetBytesReceived to its item for Remove and Contains, and is updated together with
        /// the bucket while that bucket's SyncRoot is held.
        /// </summary>
        private ConcurrentDictionary<long, TrafficCounters> itemsById;

        private System.Timers.Timer timer;
        private Thread releaseThread;
        /// <summary>
        /// Because this is an AutoResetEvent, several timer ticks that arrive while a pass is
        /// running collapse into a single further pass.
        /// </summary>
        private AutoResetEvent signal;
        private bool stopping;
        private bool paused;

        private uint intervalSeconds;
        private uint slotsPerBucket;

        /// <summary>
        /// The default of 1,000,000 ticks is 100 ms, so with 10 slots per bucket each bucket covers
        /// one second.
        /// </summary>
        private uint timeSlotTicks;

        private object threadLock;

        /// <summary>
        /// The timer is created here but not started, and the release thread is not run, until
        /// Start is called.
        /// </summary>
        public ExpiringItemCache(uint intervalSeconds = 2) {
            slotsPerBucket = 10;
            timeSlotTicks = 1000000;
            threadLock = new object();

            buckets = new SortedList<long, TimeBucket>(128);
            bucketsLock = new object();

            itemsById = new ConcurrentDictionary<long, TrafficCounters>();

            releaseThread = new Thread(ReleaseLoop);
            releaseThread.IsBackground = true;
            signal = new AutoResetEvent(false);
            stopping = false;

            paused = false;

            this.intervalSeconds = intervalSeconds;
            // The interval is in milliseconds, so the default of 2 seconds wakes the release
            // thread every 2000 ms.
            timer = new System.Timers.Timer(this.intervalSeconds * 1000);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimerElapsed);
        }

        /// <summary>
        /// paused is set before stopping so a pass woken by the signal does not release items;
        /// ClearAll then empties the cache and restarts the timer, which is then disposed.
        /// </summary>
        public void Shutdown() {
            paused = true;
            stopping = true;
            signal.Set();
            ClearAll();
            timer.Dispose();
        }

        public uint IntervalSeconds {
            get {
                return intervalSeconds;
            }
            set {
                // A value of zero is ignored, and the current value is written back to the timer
                // unchanged.
                if (value != 0) intervalSeconds = value;
                timer.Interval = intervalSeconds * 1000;
            }
        }

        public uint SlotsPerBucket {
            get {
                return slotsPerBucket;
            }
            internal set {
                slotsPerBucket = value;
            }
        }

        public uint TimeSlotTicks {
            get {
                return timeSlotTicks;
            }
            internal set {
                timeSlotTicks = value;
            }
        }

        /// <summary>
        /// Raised on the release thread with the list of expired items as its first argument.
        /// Exceptions it throws are logged and swallowed, and those items have already left the
        /// cache.
        /// </summary>
        public event UnitsChangedHandler RemoveExpiredHandler;

        public void Start() {
            paused = false;
            if (!timer.Enabled) timer.Start();
            lock (threadLock) {
                // The thread is started only once; later calls find it alive and only resume the
                // timer.
                if (!releaseThread.IsAlive) releaseThread.Start();
            }
        }

        /// <summary>
        /// While paused, the release thread keeps waking but skips every pass, and items can still
        /// be added.
        /// </summary>
        public void Pause() {
            paused = true;
            timer.Stop();
        }

        /// <summary>
        /// Returns the number of items in the item's bucket after the add.
        /// </summary>
        public int Add(TrafficCounters item) {
            AssignTimeSlot(item);
            return AddItem(item);
        }

        /// <summary>
        /// An id that is not in the cache is ignored.
        /// </summary>
        public void Remove(long id) {
            TrafficCounters item;
            if (itemsById.TryGetValue(id, out item)) RemoveItem(item);
        }

        public bool Contains(long id) {
            TrafficCounters item;
            return itemsById.TryGetValue(id, out item);
        }

        /// <summary>
        /// Drains the cache. The items are copied out and ClearAll runs while bucketsLock is still
        /// held, which is allowed because Monitor locks are reentrant. As a result the timer ends
        /// up running and paused ends up false.
        /// </summary>
        public List<TrafficCounters> GetAllItems() {
            List<TrafficCounters> items = new List<TrafficCounters>();

            TimeBucket bucket = null;
            lock (bucketsLock) {
                if (buckets == null || buckets.Count == 0) return items;
                foreach (KeyValuePair<long, TimeBucket> entry in buckets) {
                    bucket = entry.Value;
                    if (bucket == null) continue;
                    lock (bucket.SyncRoot) {
                        foreach (TrafficCounters item in bucket.Items.Values) {
                            items.Add(item);
                        }
                    }
                }
                ClearAll();
            }

            return items;
        }

        /// <summary>
        /// Clears under bucketsLock then each bucket's SyncRoot, the same order AddItem nests,
        /// then empties the id index. Ends with the timer running and paused false.
        /// </summary>
        public void ClearAll() {
            paused = true;
            timer.Stop();

            TimeBucket bucket = null;
            lock (bucketsLock) {
                foreach (KeyValuePair<long, TimeBucket> entry in buckets) {
                    bucket = entry.Value;
                    lock (bucket.SyncRoot) {
                        bucket.Items.Clear();
                    }
                }
                buckets.Clear();
            }

            itemsById.Clear();

            paused = false;
            timer.Start();
        }

        private int RemoveItem(TrafficCounters item) {
            TimeBucket bucket = null;
            // GetBytesSent holds the bucket key written by AssignTimeSlot, so this look-up finds a
            // bucket only for items that went through Add.
            long bucketKey = item.GetBytesSent();
            lock (bucketsLock) {
                if (buckets.ContainsKey(bucketKey)) {
                    bucket = buckets[bucketKey];
                }
            }

            // A missing bucket is only logged, and the item's entry in itemsById is left in place.
            if (bucket == null) {
                string message = string.Format("快发列表键{0}报文{1}从缓存队列移除，但是发现列表键不存在", bucketKey, item.GetBytesReceived());
                TORREBEX.Communication.LogHelper.LogT2.LogWarn(message, "ExpiringItemCache.RemoveItem");
                return 0;
            }
            else {
                int remaining = 0;
                lock (bucket.SyncRoot) {
                    if (bucket.Items.ContainsKey(item.GetBytesReceived())) {
                        bucket.Items.Remove(item.GetBytesReceived());
                        TrafficCounters removed;
                        itemsById.TryRemove(item.GetBytesReceived(), out removed);
                    }
                    else {
                        string message = string.Format("快发列表键{0}报文{1}从缓存队列移除，报文ID不存在", bucketKey, item.GetBytesReceived());
                        TORREBEX.Communication.LogHelper.LogT2.LogError(message, "ExpiringItemCache.RemoveItem");
                    }
                    // An emptied bucket stays in the list here; TakeExpired drops it once its key
                    // is due.
                    remaining = bucket.Items.Count;
                }

                return remaining;
            }
        }

        private int AddItem(TrafficCounters item) {
            TimeBucket bucket = null;
            long bucketKey = item.GetBytesSent();
            int count = 0;
            // The bucket is filled while bucketsLock is still held, so TakeExpired cannot drop it
            // between the look-up and the add.
            lock (bucketsLock) {
                if (buckets.ContainsKey(bucketKey)) {
                    bucket = buckets[bucketKey];
                }
                else {
                    bucket = new TimeBucket(128);
                    bucket.Key = bucketKey;
                    buckets.Add(bucketKey, bucket);
                }

                lock (bucket.SyncRoot) {
                    // A duplicate GetBytesReceived is logged and not added, so the item already
                    // stored stays in the cache.
                    if (!bucket.Items.ContainsKey(item.GetBytesReceived())) {
                        bucket.Items.Add(item.GetBytesReceived(), item);
                        itemsById.TryAdd(item.GetBytesReceived(), item);
                    }
                    else {
                        string message = string.Format("快发报文{0}添加到字典中写缓存，但是发现该报文在字典中已经存在。", item.GetBytesReceived());
                        TORREBEX.Communication.LogHelper.LogT2.LogError(message, "ExpiringItemCache.AddItem");
                    }

                    count = bucket.Items.Count;
                }
            }

            return count;
        }

        private void AssignTimeSlot(TrafficCounters item) {
            // The slot is the current time in slot units, plus GetSampleCount read as
            // milliseconds, plus one, with each term truncated on its own. With the defaults, a
            // GetSampleCount of 500 gives 500*10000/1000000 = 5 extra slots, so the item is due 6
            // slots (about 600 ms) later. A slot of 123456 falls into bucket 12345.
            long slot = DateTime.Now.Ticks / timeSlotTicks
                + item.GetSampleCount() * TimeSpan.TicksPerMillisecond / timeSlotTicks + 1;
            item.SetLastTimestamp(slot);
            item.SetBytesSent(slot / slotsPerBucket);
        }

        private List<TrafficCounters> TakeExpired(long ticks) {
            // Uses the same units as AssignTimeSlot, so an item is due once its stored slot is at
            // or before the current one.
            long slot = ticks / timeSlotTicks;
            long bucketKey = slot / slotsPerBucket;

            List<TrafficCounters> expired = new List<TrafficCounters>();

            while (true) {
                TimeBucket bucket = null;
                lock (bucketsLock) {
                    if (buckets == null || buckets.Count == 0) return expired;
                    // A bucket whose key is lower than the current bucket lies wholly in the past
                    // and is emptied completely. The bucket equal to the current one may keep
                    // items that are not yet due, and in that case the loop ends.
                    if (buckets.Keys[0] <= bucketKey) {
                        bucket = buckets.Values[0];
                    }
                }

                if (bucket == null) {
                    break;
                }

                int remaining = 0;
                lock (bucket.SyncRoot) {
                    List<TrafficCounters> due = new List<TrafficCounters>();
                    foreach (KeyValuePair<long, TrafficCounters> entry in bucket.Items) {
                        if (entry.Value.GetLastTimestamp() <= slot) {
                            due.Add(entry.Value);
                        }
                    }

                    foreach (TrafficCounters item in due) {
                        expired.Add(item);
                        bucket.Items.Remove(item.GetBytesReceived());
                        TrafficCounters removed;
                        itemsById.TryRemove(item.GetBytesReceived(), out removed);
                    }

                    remaining = bucket.Items.Count;
                }

                // Removed under bucketsLock then SyncRoot, the order AddItem takes them, and only
                // if no add refilled the bucket since SyncRoot was released.
                if (remaining == 0) {
                    lock (bucketsLock) {
                        lock (bucket.SyncRoot) {
                            if (bucket.Items.Count == 0) buckets.Remove(bucket.Key);
                        }
                    }
                }
                else {
                    break;
                }
            }

            return expired;
        }

        private void ReleaseLoop() {
            while (!stopping) {
                // WaitOne without a timeout blocks until the event is set, so each pass follows a
                // timer tick or the Set in Shutdown.
                if (!signal.WaitOne())
                    continue;

                if (paused) continue;
                if (stopping) return;

                // The handler runs only for a non-empty batch, and after the items have already
                // been removed from both the buckets and the index.
                List<TrafficCounters> expired = TakeExpired(DateTime.Now.Ticks);
                if (expired != null && expired.Count > 0) {
                    if (RemoveExpiredHandler != null) {
                        try {
                            RemoveExpiredHandler(expired, new EventArgs());
                        }
                        catch (Exception ex) {
                            TORREBEX.Communication.LogHelper.LogT2.LogException(ex, "ExpiringItemCache.ReleaseLoop", TORREBEX.Log.HSLogLevel.Debug);
                        }
                    }
                }
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs args) {
            // Runs on a thread-pool thread, and only wakes the release thread so the expiry work
            // stays on that thread.
            signal.Set();
        }

        /// <summary>
        /// Key repeats the SortedList key so that TakeExpired can remove the bucket after it has
        /// released bucketsLock.
        /// </summary>
        private class TimeBucket {
            public object SyncRoot;
            public Dictionary<long, TrafficCounters> Items;

            public TimeBucket(int capacity = 128) {
                SyncRoot = new object();
                Items = new Dictionary<long, TrafficCounters>(capacity);
            }

            public long Key { get; set; }
        }
    }
}
