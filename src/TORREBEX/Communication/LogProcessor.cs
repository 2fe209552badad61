/*
 * Buffers byte arrays and hands them one by one to OnLogAdd on a background thread. PushMessage
 * enqueues under qLock and sets an auto-reset event, and the worker wakes, drains the queue and
 * raises OnLogAdd for each array. Start must be called for the thread to run, and Stop signals the
 * worker to leave. Dispose stops it and drops any arrays still queued without handing them over.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 异步处理封装
    /// </summary>
    internal class LogProcessor : IDisposable
    {        
        /// <summary>
        /// Created unstarted; nothing queued is handed over until Start runs.
        /// </summary>
        private Thread t;
        private AutoResetEvent doEvent;
        private Queue<byte[]> pendingMsgs;
        private object qLock = new object();
        /// <summary>
        /// Infinite by default; a finite value makes the worker wake now and then just to recheck
        /// IsStoped.
        /// </summary>
        private int timeout = System.Threading.Timeout.Infinite;

        public LogProcessor()
        {
            pendingMsgs = new Queue<byte[]>(10);
            t = new Thread(DealMethod);
            t.IsBackground = true;
            this.doEvent = new AutoResetEvent(false);
        }

        public void Dispose()
        {
            if (t != null)
            {
                Stop();
                t = null;
            }

            if (doEvent != null)
            {
                doEvent.Dispose();
                doEvent = null;
            }

            lock (qLock)
            {
                if (pendingMsgs != null)
                {
                    pendingMsgs.Clear();
                    pendingMsgs = null;
                }
            }
        }

        /// <summary>
        /// Written by Stop. The worker checks it only at the top of its loop, so when Stop signals,
        /// any arrays still queued are handed over before the thread leaves.
        /// </summary>
        internal bool IsStoped
        {
            get;
            set;
        }

        public event OnLogAddDelegate OnLogAdd;

        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public int ThreadIndex { get; set; }

        private void DealMethod()
        {
            while (!IsStoped)
            {
                byte[] msg = null;
                int count = 0;
                if (doEvent.WaitOne(this.Timeout))
                {
                    // With no OnLogAdd subscriber, messages are still dequeued and dropped.
                    do
                    {
                        lock (qLock)
                        {
                            if (pendingMsgs == null)
                            {
                                break;
                            }

                            count = pendingMsgs.Count;

                            if (count > 0)
                            {
                                msg = pendingMsgs.Dequeue();
                                count--;
                            }
                        }
                        if (msg != null)
                        {
                            if (OnLogAdd != null)
                            {
                                OnLogAdd(msg);
                            }
                        }
                    } while (count > 0);
                }
            }
        }

        public void Start()
        {
            t.Start();
        }

        public void Stop()
        {
            IsStoped = true;
            doEvent.Set();
        }

        /// <summary>
        /// Returns the queue length after enqueueing, e.g. 1 when the queue was empty. A null array
        /// is ignored and the count from before is returned. No backlog warning is logged here.
        /// </summary>
        public int PushMessage(byte[] msg)
        {
            int msgCount = this.pendingMsgs.Count;

            if (msg != null)
            {
                lock (qLock)
                {
                    pendingMsgs.Enqueue(msg);
                    msgCount = this.pendingMsgs.Count;
                }

                doEvent.Set();
            }

            return msgCount;
        }
    }
}
