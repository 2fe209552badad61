/*
 * Runs a background thread that hands queued byte arrays, one at a time and in arrival order, to
 * registered chunk handlers. Producers call Enqueue, which adds under queueLock and then sets
 * dataSignal. The worker in ProcessQueue waits on that signal, drains the queue and raises
 * ChunkReceived for each array. Start must be called once to launch the thread, and Stop sets the
 * stop flag before signalling so that a waiting worker wakes and leaves its loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BackgroundQueue
{
    internal class ByteQueueWorker : IDisposable
    {
        private Thread workerThread;
        /// <summary>
        /// Auto-reset, so several Set calls made before the worker wakes produce only one wake-up,
        /// and the drain loop in ProcessQueue has to cover for that.
        /// </summary>
        private AutoResetEvent dataSignal = null;
        bool stopRequested = false;

        Queue<byte[]> dataQueue = null;
        object queueLock = null;

        private event App.Callbacks.MessageCallback ChunkReceived;

        /// <summary>
        /// Passed to WaitOne, where -1 waits with no limit. A positive value in milliseconds lets
        /// the worker recheck the stop flag after each timeout even when no data arrives.
        /// </summary>
        private int waitTimeout = -1;
        private int bufferLimit = 0;

        public ByteQueueWorker()
        {
            this.queueLock = new object();

            this.waitTimeout = -1;

            this.dataQueue = new Queue<byte[]>(10);
            this.workerThread = new Thread(new ThreadStart(this.ProcessQueue));
            this.workerThread.IsBackground = true;
            this.dataSignal = new AutoResetEvent(false);
        }

        public void Dispose()
        {
            if (this.workerThread != null)
            {
                this.Stop();
                this.workerThread = null;
            }

            if (this.dataSignal != null)
            {
                this.dataSignal.Dispose();
                this.dataSignal = null;
            }

            if (this.dataQueue != null)
            {
                this.dataQueue.Clear();
                this.dataQueue = null;
            }
        }


        internal bool IsStopRequested()
        {
            return this.stopRequested;
        }
        internal void SetStopRequested(bool value)
        {
            this.stopRequested = value;
        }

        public void AddChunkHandler(App.Callbacks.MessageCallback handler)
        {
            this.ChunkReceived += handler;
        }
        public void RemoveChunkHandler(App.Callbacks.MessageCallback handler)
        {
            this.ChunkReceived -= handler;
        }

        public int GetWaitTimeout()
        {
            return this.waitTimeout;
        }
        public void SetWaitTimeout(int value)
        {
            this.waitTimeout = value;
        }

        public int GetBufferLimit()
        {
            return this.bufferLimit;
        }
        public void SetBufferLimit(int value)
        {
            this.bufferLimit = value;
        }

        private void ProcessQueue()
        {
            while (!this.IsStopRequested())
            {
                byte[] data = null;
                int count = 0;
                if (this.dataSignal.WaitOne(this.GetWaitTimeout()))
                {
                    // Keeps dequeuing while items remain. If three arrays arrive under one signal,
                    // count goes from 3 to 2, then 2 to 1, then 1 to 0, so each array is delivered
                    // before the next wait.
                    do
                    {
                        lock (this.queueLock)//dataQueue
                        {
                            if (this.dataQueue == null)
                                break;

                            count = this.dataQueue.Count;
                            if (count > 0)
                            {//dequeue
                                data = this.dataQueue.Dequeue();
                                count--;
                            }
                        }// end lock(dataQueue)

                        // Handlers run outside the lock, so slow handlers do not hold up Enqueue
                        // callers.
                        if (data != null)
                        {
                            if (this.ChunkReceived != null)//delegate
                                this.ChunkReceived(data);
                        }
                    }
                    while (count > 0);
                }
            }
        }
        public void Start()
        {
            //初始化线程处理事件
            this.workerThread.Start();
        }
        public void Stop()
        {
            this.SetStopRequested(true);
            // Wakes a worker blocked in WaitOne so that it sees the flag. The thread is not
            // joined, so it may still be running when Stop returns.
            this.dataSignal.Set();
        }

        /// <summary>
        /// Returns the queue length after the add. If p_Data is null, it returns the current length
        /// and neither queues nor signals.
        /// </summary>
        public int Enqueue(byte[] p_Data)
        {
            int rtn = this.dataQueue.Count;
            if (p_Data != null)
            {
                lock (this.queueLock)//this.dataQueue
                {
                    this.dataQueue.Enqueue(p_Data);
                    rtn = this.dataQueue.Count;
                }
                this.dataSignal.Set();
            }
            return rtn;
        }
    }
}
