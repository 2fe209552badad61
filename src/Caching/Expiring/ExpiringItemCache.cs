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
        private SortedList<long, TimeBucket> buckets;
        private object bucketsLock;

        private ConcurrentDictionary<long, TrafficCounters> itemsById;

        private System.Timers.Timer timer;
        private Thread releaseThread;
        private AutoResetEvent signal;
        private bool stopping;
        private bool paused;

        private uint intervalSeconds;
        private uint slotsPerBucket;

        private uint timeSlotTicks;

        private object threadLock;

        /// <summary>
        /// Each tick of the release timer defaults to 2 seconds; one slot is 1000000 ticks (0.1 s)
        /// and a bucket spans 10 slots.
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
                // Zero is ignored and the previous interval kept, since a zero timer interval is
                // not allowed.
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

        public event UnitsChangedHandler RemoveExpiredHandler;

        public void Start() {
            paused = false;
            if (!timer.Enabled) timer.Start();
            lock (threadLock) {
                // Guarded by threadLock because a Thread can only be started once.
                if (!releaseThread.IsAlive) releaseThread.Start();
            }
        }

        public void Pause() {
            paused = true;
            timer.Stop();
        }

        public int Add(TrafficCounters item) {
            AssignTimeSlot(item);
            return AddItem(item);
        }

        public void Remove(long id) {
            TrafficCounters o;
            if (itemsById.TryGetValue(id, out o)) RemoveItem(o);
        }

        public bool Contains(long id) {
            TrafficCounters o;
            return itemsById.TryGetValue(id, out o);
        }

        public List<TrafficCounters> GetAllItems() {
            List<TrafficCounters> e = new List<TrafficCounters>();

            TimeBucket o = null;
            lock (bucketsLock) {
                if (buckets == null || buckets.Count == 0) return e;
                foreach (KeyValuePair<long, TimeBucket> ac in buckets) {
                    o = ac.Value;
                    if (o == null) continue;
                    lock (o.SyncRoot) {
                        foreach (TrafficCounters ah in o.Items.Values) {
                            e.Add(ah);
                        }
                    }
                }
                // GetAllItems drains: every collected item is cleared from the cache, and ClearAll
                // restarts the timer even if it was paused.
                ClearAll();
            }

            return e;
        }

        /// <summary>
        /// Clears under bucketsLock then each bucket's SyncRoot, the same order AddItem nests,
        /// then empties the id index. Ends with the timer running and paused false.
        /// </summary>
        public void ClearAll() {
            paused = true;
            timer.Stop();

            TimeBucket e = null;
            lock (bucketsLock) {
                foreach (KeyValuePair<long, TimeBucket> z in buckets) {
                    e = z.Value;
                    lock (e.SyncRoot) {
                        e.Items.Clear();
                    }
                }
                buckets.Clear();
            }

            itemsById.Clear();

            paused = false;
            timer.Start();
        }

        /// <summary>
        /// Returns the item count left in its bucket, or 0 when the bucket key is unknown. An empty
        /// bucket is left in place here and removed later by TakeExpired.
        /// </summary>
        private int RemoveItem(TrafficCounters e) {
            TimeBucket o = null;
            long s = e.GetBytesSent();
            lock (bucketsLock) {
                if (buckets.ContainsKey(s)) {
                    o = buckets[s];
                }
            }

            if (o == null) {
                string ad = string.Format("快发列表键{0}报文{1}从缓存队列移除，但是发现列表键不存在", s, e.GetBytesReceived());
                TORREBEX.Communication.LogHelper.LogT2.LogWarn(ad, "o0IAocK8BWpsPYADcY.qyBvFUe2yT");
                return 0;
            }
            else {
                int y = 0;
                lock (o.SyncRoot) {
                    if (o.Items.ContainsKey(e.GetBytesReceived())) {
                        o.Items.Remove(e.GetBytesReceived());
                        TrafficCounters ai;
                        itemsById.TryRemove(e.GetBytesReceived(), out ai);
                    }
                    else {
                        string aj = string.Format("快发列表键{0}报文{1}从缓存队列移除，报文ID不存在", s, e.GetBytesReceived());
                        TORREBEX.Communication.LogHelper.LogT2.LogError(aj, "o0IAocK8BWpsPYADcY.qyBvFUe2yT");
                    }
                    y = o.Items.Count;
                }

                return y;
            }
        }

        /// <summary>
        /// Returns the bucket's item count after the add. A duplicate id is logged and not stored,
        /// so the first item with that id stays.
        /// </summary>
        private int AddItem(TrafficCounters e) {
            TimeBucket o = null;
            long s = e.GetBytesSent();
            int y = 0;
            // The bucket is filled while bucketsLock is still held, so TakeExpired cannot drop it
            // between the look-up and the add.
            lock (bucketsLock) {
                if (buckets.ContainsKey(s)) {
                    o = buckets[s];
                }
                else {
                    o = new TimeBucket(128);
                    o.Key = s;
                    buckets.Add(s, o);
                }

                lock (o.SyncRoot) {
                    // Items are keyed by GetBytesReceived, both in the bucket and in itemsById.
                    if (!o.Items.ContainsKey(e.GetBytesReceived())) {
                        o.Items.Add(e.GetBytesReceived(), e);
                        itemsById.TryAdd(e.GetBytesReceived(), e);
                    }
                    else {
                        string af = string.Format("快发报文{0}添加到字典中写缓存，但是发现该报文在字典中已经存在。", e.GetBytesReceived());
                        TORREBEX.Communication.LogHelper.LogT2.LogError(af, "o0IAocK8BWpsPYADcY.FfwvPQSZOs");
                    }

                    y = o.Items.Count;
                }
            }

            return y;
        }

        private void AssignTimeSlot(TrafficCounters e) {
            // Slot = current ticks / timeSlotTicks, plus the delay from GetSampleCount scaled by
            // 10000 ticks per unit, plus one so nothing lands in the current slot. With
            // timeSlotTicks 1000000 (0.1 s), a value of 500 adds 5 slots.
            long o = DateTime.Now.Ticks / (long)timeSlotTicks
                + (long)e.GetSampleCount() * 10000 / (long)timeSlotTicks + 1;
            e.SetLastTimestamp(o);
            // Bucket key is the slot divided by slotsPerBucket; with 10 slots per bucket, slots
            // 120 to 129 share bucket 12. RemoveItem and AddItem look the bucket up by this stored
            // key.
            e.SetBytesSent(o / (long)slotsPerBucket);
        }

        /// <summary>
        /// Releases items whose slot is at or before the slot of the given ticks, scanning buckets
        /// from the lowest key. A bucket is dropped only once it is empty; a partly expired bucket
        /// stops the scan, since later buckets hold only later slots.
        /// </summary>
        private List<TrafficCounters> TakeExpired(long e) {
            long o = e / (long)timeSlotTicks;
            long s = o / (long)slotsPerBucket;

            List<TrafficCounters> y = new List<TrafficCounters>();

            while (true) {
                TimeBucket z = null;
                lock (bucketsLock) {
                    if (buckets == null || buckets.Count == 0) return y;
                    // SortedList keeps keys ascending, so index 0 is always the earliest bucket.
                    if (buckets.Keys[0] <= s) {
                        z = buckets.Values[0];
                    }
                }

                if (z == null) {
                    break;
                }

                int aa = 0;
                lock (z.SyncRoot) {
                    List<TrafficCounters> aj = new List<TrafficCounters>();
                    foreach (KeyValuePair<long, TrafficCounters> al in z.Items) {
                        // A due bucket may still hold items in later slots of the same bucket, so
                        // each item's own slot is checked.
                        if (al.Value.GetLastTimestamp() <= o) {
                            aj.Add(al.Value);
                        }
                    }

                    foreach (TrafficCounters ao in aj) {
                        y.Add(ao);
                        z.Items.Remove(ao.GetBytesReceived());
                        TrafficCounters ap;
                        itemsById.TryRemove(ao.GetBytesReceived(), out ap);
                    }

                    aa = z.Items.Count;
                }

                // Removed under bucketsLock then SyncRoot, the order AddItem takes them, and only
                // if no add refilled the bucket since SyncRoot was released.
                if (aa == 0) {
                    lock (bucketsLock) {
                        lock (z.SyncRoot) {
                            if (z.Items.Count == 0) buckets.Remove(z.Key);
                        }
                    }
                }
                else {
                    break;
                }
            }

            return y;
        }

        private void ReleaseLoop() {
            // Each signal runs one release pass; the timer sets the signal every IntervalSeconds,
            // and Shutdown sets it so the loop can see stopping.
            while (!stopping) {
                if (!signal.WaitOne())
                    continue;

                // While paused a wake-up does nothing; expired items wait for the next signal
                // after Start.
                if (paused) continue;
                if (stopping) return;

                List<TrafficCounters> e = TakeExpired(DateTime.Now.Ticks);
                if (e != null && e.Count > 0) {
                    if (RemoveExpiredHandler != null) {
                        // A failing subscriber is logged so the release thread keeps running.
                        try {
                            RemoveExpiredHandler(e, new EventArgs());
                        }
                        catch (Exception ac) {
                            TORREBEX.Communication.LogHelper.LogT2.LogException(ac, "ReleaseQueue.Run", TORREBEX.Log.HSLogLevel.Debug);
                        }
                    }
                }
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs args) {
            signal.Set();
        }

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
