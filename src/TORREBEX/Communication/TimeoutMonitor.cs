/*
 * Tracks pending requests and reports those whose deadline has passed. Add stamps each unit with a
 * deadline in coarse ticks and files it, by deadline divided by Step, into a bucket of a sorted
 * list, and also into a dictionary keyed by PacketID for lookup and removal. A timer fires every
 * Internal seconds and signals a worker thread, which sweeps buckets from the earliest, removes
 * expired units and raises OnTimeout with them. Start runs timer and worker; wherever both locks
 * are held, _listLock is taken before a bucket's Locker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// units is the List&lt;MonitorUnit&gt; of expired units.
    /// </summary>
    internal delegate void TimeoutEventHandler(object units, System.EventArgs e);

    /// <summary>
    /// One pending request. PacketID is the key in both collections and must be unique among
    /// pending units, Timeout is in milliseconds, and Add fills in TimeStamp and Index.
    /// </summary>
    internal class MonitorUnit
    {
        public long Index { get; set; }

        public long PacketID { get; set; }

        public long FuncID { get; set; }

        public int Timeout { get; set; }

        public long TimeStamp { get; set; }
    }

    /// <summary>
    /// 超时监控
    /// </summary>
    internal class TimeoutMonitor
    {
        /// <summary>
        /// Buckets keyed by Index, sorted so that the earliest deadlines come first.
        /// </summary>
        private SortedList<long, Header> _monitorList;
        private object _listLock;

        /// <summary>
        /// Maps PacketID to unit, so Remove and HasUnit find a unit's bucket without scanning.
        /// </summary>
        private ConcurrentDictionary<long, MonitorUnit> _monitorDict;

        private System.Timers.Timer _timer;
        private Thread _monitorT;
        private AutoResetEvent _monitorEvent;
        /// <summary>
        /// _isStop ends the worker loop; while _isPause is set, the worker takes signals but skips
        /// sweeps.
        /// </summary>
        private bool _isStop;
        private bool _isPause;
        private uint interval;

        /// <summary>
        /// Step is the number of coarse ticks per bucket, and Scale is the number of 100 ns ticks
        /// per coarse tick. With 1,000,000 ticks a coarse tick is 0.1 s, so with step 10 each
        /// bucket spans one second.
        /// </summary>
        private uint step = 10;
        private uint scale = 1000000;

        /// <summary>
        /// interval is in seconds; the timer is created stopped and starts only in Start or Clear.
        /// </summary>
        public TimeoutMonitor(uint interval = 2)
        {
            _monitorList = new SortedList<long, Header>(128);
            _listLock = new object();
            _monitorDict = new ConcurrentDictionary<long, MonitorUnit>();

            _monitorT = new Thread(new ThreadStart(MonitorFunc));
            _monitorT.IsBackground = true;

            _monitorEvent = new AutoResetEvent(false);

            _isStop = false;
            _isPause = false;

            this.interval = interval;

            _timer = new System.Timers.Timer(this.interval * 1000);
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Pause is set along with stop, so the wake-up from Set does not trigger a sweep and
            // the worker leaves at its while check.
            _isPause = true;
            _isStop = true;
            _monitorEvent.Set();

            // Clear restarts the timer, so it is disposed after.
            Clear();
            _timer.Dispose();
        }

        /// <summary>
        /// 检查间隔单位：秒
        /// </summary>
        public uint Internal
        {
            get { return interval; }
            // A value of 0 is ignored, but the timer interval is still reset from the current
            // value.
            set
            {
                if (value > 0)
                {
                    interval = value;
                }
                this._timer.Interval = interval * 1000;
            }
        }

        public uint Step
        {
            get { return step; }
            internal set { step = value; }
        }

        public uint Scale
        {
            get { return scale; }
            internal set { scale = value; }
        }

        /// <summary>
        /// 超时事件
        /// </summary>
        public event TimeoutEventHandler OnTimeout;

        /// <summary>
        /// 开始监控
        /// </summary>
        public void Start()
        {
            // Start may be called again after Stop; the worker thread is started only while it is
            // not alive, since a Thread cannot be started twice.
            this._isPause = false;

            if (!this._timer.Enabled)
            {
                this._timer.Start();
            }

            if (!this._monitorT.IsAlive)
            {
                this._monitorT.Start();
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            // The worker keeps running; it takes any signal while paused without sweeping.
            this._isPause = true;
            this._timer.Stop();
        }

        /// <summary>
        /// 添加单元
        /// </summary>
        public int Add(MonitorUnit unit)
        {
            // The timestamp is made first, because Push files the unit by the Index computed here.
            this.GenTimeStamp(unit);

            return this.Push(unit);
        }

        /// <summary>
        /// 移除单元
        /// </summary>
        public void Remove(long id)
        {
            // An unknown id is ignored, which includes a unit already taken out by a sweep.
            MonitorUnit unit;
            if (_monitorDict.TryGetValue(id, out unit))
            {
                this.Pop(unit);
            }
        }

        /// <summary>
        /// 是否存在指定ID的单元
        /// </summary>
        public bool HasUnit(long id)
        {
            MonitorUnit unit;
            return _monitorDict.TryGetValue(id, out unit);
        }

        /// <summary>
        /// Returns every pending unit across all buckets and empties the monitor, restarting the
        /// timer through Clear. Clear takes _listLock again while it is held here, which Monitor
        /// locks allow on the same thread.
        /// </summary>
        public List<MonitorUnit> RemoveAllUnits()
        {
            List<MonitorUnit> list = new List<MonitorUnit>();

            lock (_listLock)
            {
                if (_monitorList == null || _monitorList.Count == 0)
                {
                    return list;
                }

                Header header = null;

                foreach (var item in _monitorList)
                {
                    header = item.Value;
                    if (header != null)
                    {
                        lock (header.Locker)
                        {
                            foreach (MonitorUnit unit in header.Units.Values)
                            {
                                list.Add(unit);
                            }
                        }
                    }
                }

                Clear();
            }

            return list;
        }

        /// <summary>
        /// 清空监控集合
        /// </summary>
        public void Clear()
        {
            // Sweeps are paused while clearing, and the timer is started afterwards, so Clear also
            // starts the timer even after Stop.
            this._isPause = true;

            _timer.Stop();

            Header header = null;  
            lock (_listLock)
            {
                foreach (var item in _monitorList)
                {
                    header = item.Value;
                    lock (header.Locker)
                    {
                        header.Units.Clear();
                    }
                }
                _monitorList.Clear();
            }

            _monitorDict.Clear();

            this._isPause = false;
            _timer.Start();
        }

        /// <summary>
        /// Returns the units left in the bucket; a missing bucket is logged and gives 0. An emptied
        /// bucket stays in the list until a sweep reaches it and drops it.
        /// </summary>
        private int Pop(MonitorUnit unit)
        {
            Header header = null;
            long tIndex = unit.Index;

            lock (_listLock)
            {
                if (_monitorList.ContainsKey(tIndex))
                {
                    header = _monitorList[tIndex];
                }
            }

            if (header == null)
            {
                string msg = string.Format("Not found monitor list, index = {0}, unit id = {1}", tIndex, unit.PacketID);
                LogHelper.LogT2.LogWarn(msg, "TimeoutMonitor.Pop");

                return 0;
            }

            int unitCount = 0;

            lock (header.Locker)
            {
                if (header.Units.ContainsKey(unit.PacketID))
                {
                    header.Units.Remove(unit.PacketID);

                    MonitorUnit tUnit;
                    _monitorDict.TryRemove(unit.PacketID, out tUnit);
                }
                else
                {
                    string msg = string.Format("Not found monitor unit, index = {0}, unit id = {1}", tIndex, unit.PacketID);
                    LogHelper.LogT2.LogError(msg, "TimeoutMonitor.Pop");
                }

                unitCount = header.Units.Count;
            }

            return unitCount;
        }

        /// <summary>
        /// Files the unit into the bucket for its Index, creating the bucket if needed, and returns
        /// that bucket's unit count afterwards.
        /// </summary>
        private int Push(MonitorUnit unit)
        {
            Header header = null;
            long tIndex = unit.Index;
            int unitCount = 0;

            lock (_listLock)
            {
                if (_monitorList.ContainsKey(tIndex))
                {
                    header = _monitorList[tIndex];
                }
                else
                {
                    // New buckets go into the sorted list under the list lock; units are added
                    // under the bucket's own lock, still inside the list lock so a sweep cannot
                    // drop the bucket in between.
                    header = new Header(128);
                    header.Index = tIndex;
                    _monitorList.Add(tIndex, header);
                }

                lock (header.Locker)
                {
                    // A PacketID already in this bucket is logged and the new unit is ignored.
                    if (!header.Units.ContainsKey(unit.PacketID))
                    {                    
                        header.Units.Add(unit.PacketID, unit);

                        _monitorDict.TryAdd(unit.PacketID, unit);
                    }
                    else
                    {
                        string msg = string.Format("Found repetitive monitor unit id, id is :{0}", unit.PacketID);
                        LogHelper.LogT2.LogError(msg, "TimeoutMonitor.Push");
                    }

                    unitCount = header.Units.Count;
                }
            }

            return unitCount;
        }

        /// <summary>
        /// Deadline in coarse ticks, plus one. With scale 1,000,000 and a 3000 ms Timeout, the
        /// timeout adds 3000 * 10,000 / 1,000,000 = 30, so a unit added at coarse tick 500 gets
        /// TimeStamp 531 and, with step 10, Index 53.
        /// </summary>
        private void GenTimeStamp(MonitorUnit unit)
        {
            long t = DateTime.Now.Ticks / scale + unit.Timeout * TimeSpan.TicksPerMillisecond / scale + 1;
            unit.TimeStamp = t;
            unit.Index = t / Step;
        }

        /// <summary>
        /// Sweeps buckets in index order while their index is at most the current one, taking units
        /// whose TimeStamp is not after now. It stops at the first bucket that still holds units.
        /// At coarse tick 535 (index 53), a unit stamped 531 is taken, while one stamped 536 in the
        /// same bucket keeps the bucket and ends the sweep.
        /// </summary>
        private List<MonitorUnit> GetTimeoutUnits(long timestamp)
        {
            long tStamp = timestamp / scale;
            long tIndex = tStamp / Step;

            List<MonitorUnit> list = new List<MonitorUnit>();

            while (true)
            {
                Header header = null;

                lock (_listLock)
                {
                    if (_monitorList == null || _monitorList.Count == 0)
                    {
                        return list;
                    }

                    // A bucket with a higher index holds only deadlines beyond now, which ends the
                    // sweep.
                    if (_monitorList.Keys[0] <= tIndex)
                    {
                        header = _monitorList.Values[0];
                    }
                }

                if (header == null)
                {
                    break;
                }

                int unitCount = 0;
                lock (header.Locker)
                {
                    // Units are collected first and removed after, since a Dictionary cannot be
                    // changed while it is enumerated.
                    List<MonitorUnit> temp = new List<MonitorUnit>();

                    foreach (var item in header.Units)
                    {
                        if (item.Value.TimeStamp <= tStamp)
                        {
                            temp.Add(item.Value);
                        }
                    }

                    foreach (MonitorUnit item in temp)
                    {
                        list.Add(item);
                        header.Units.Remove(item.PacketID);

                        MonitorUnit tUnit;
                        _monitorDict.TryRemove(item.PacketID, out tUnit);
                    }

                    unitCount = header.Units.Count;
                }
                     
                if (unitCount != 0)
                {
                    break;
                }

                // Removed only if no Push refilled the bucket since its lock was released.
                lock (_listLock)
                {
                    lock (header.Locker)
                    {
                        if (header.Units.Count == 0) _monitorList.Remove(header.Index);
                    }
                }
            }
            
            return list;
        }

        private void MonitorFunc()
        {
            while (!_isStop)
            {
                // An auto-reset wait, so several timer ticks during a long sweep collapse into one
                // further sweep.
                if (_monitorEvent.WaitOne() && !_isPause)
                {
                    if (_isStop)
                    {
                        break;
                    }

                    List<MonitorUnit> list = GetTimeoutUnits(System.DateTime.Now.Ticks);

                    if (list != null && list.Count > 0 && OnTimeout != null)
                    {
                        try
                        {
                            // Handlers run on the worker thread; an exception is logged, and the
                            // swept units are not filed again.
                            OnTimeout(list, new System.EventArgs());
                        }
                        catch (System.Exception ex1)
                        {
                            LogHelper.LogT2.LogException(ex1, "TimeoutMonitor.MonitorFunc()");
                        }
                    }
                }
            }
        }

        #region private header
        /// <summary>
        /// A bucket of units keyed by PacketID, guarded by its own Locker, so work inside one
        /// bucket need not hold the list lock.
        /// </summary>
        private class Header
        {
            public object Locker;
            public Dictionary<long, MonitorUnit> Units;

            public Header(int capacity = 128)
            {
                Locker = new object();
                Units = new Dictionary<long, MonitorUnit>(capacity);
            }

            public long Index { get; set; }
        }
        #endregion

        /// <summary>
        /// Only signals; the sweep itself runs on the worker thread, not on the timer's thread.
        /// </summary>
        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _monitorEvent.Set();
        }
    }
}
