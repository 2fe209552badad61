/*
 * Runs a background worker thread that hands queued messages to subscribers one at a time.
 * PushMessage enqueues under qLock and sets an auto-reset event. The worker wakes on that event
 * and drains the queue, raising OnReceived for each message and then either OnMessageDone or
 * disposing the message itself. Start must be called after construction for the thread to run.
 * Stop sets the stop flag and signals the event so a waiting worker wakes and leaves. Dispose
 * stops the worker, releases the event and disposes undelivered messages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    internal delegate void OnLogAddDelegate(object esbmsg);

    internal delegate void OnMessageDoneDelegate(object sender, IT2ESBMessage esbmsg);


    /// <summary>
    /// 异步处理封装
    /// </summary>
    internal class AsynProcessor : IDisposable
    {
        /// <summary>
        /// The worker thread is created unstarted in the constructor, so Start must run once before
        /// any pushed message is delivered.
        /// </summary>
        private Thread t;
        private AutoResetEvent doEvent;
        private Queue<IT2ESBMessage> pendingMsgs;
        private object qLock = new object();
        /// <summary>
        /// Worker wait in milliseconds, Infinite by default, so the worker wakes only on a push or
        /// on Stop. When a finite wait elapses, WaitOne returns false and the loop just checks the
        /// stop flag again.
        /// </summary>
        private int timeout = System.Threading.Timeout.Infinite;

        /// <summary>
        /// Set by Stop and read by the worker at the loop head and again after each wake-up.
        /// </summary>
        private bool IsStoped { get; set; }

        public AsynProcessor()
        {
            pendingMsgs = new Queue<IT2ESBMessage>(10);
            t = new Thread(DealMethod);
            t.IsBackground = true;            
            this.doEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Stop is called while doEvent still exists, because Stop signals it; the event is
        /// disposed only after that.
        /// </summary>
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

            // Taken as the worker takes it to dequeue; messages still queued are disposed, because
            // the worker will never deliver them.
            lock (qLock)
            {
                if (pendingMsgs != null)
                {
                    foreach (IT2ESBMessage msg in pendingMsgs)
                    {
                        msg.Dispose();
                    }
                    pendingMsgs.Clear();
                    pendingMsgs = null;
                }
            }
        }

        public event OnReceivedEventHandler OnReceived;

        /// <summary>
        /// 处理消息事件
        /// </summary>
        public event OnMessageDoneDelegate OnMessageDone;

        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public int ThreadIndex { get; set; }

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
        /// Returns the queue length right after enqueueing. A null message is not queued, and the
        /// count returned is the one read before any enqueue. A second message pushed while the
        /// first is still queued gives 2, which is logged as a backlog warning.
        /// </summary>
        public int PushMessage(IT2ESBMessage msg)
        {
            int msgCount = this.pendingMsgs.Count;
            
            if (msg != null)
            {
                lock (qLock)
                {
                    pendingMsgs.Enqueue(msg);
                    msgCount = this.pendingMsgs.Count;
                }

                if (msgCount > 1)
                {
                    string msg1 = string.Format("Warning: 发现消息积压，积压数: {0} (ThreadIndex: {1}, ManagedThreadId: {2})", msgCount, this.ThreadIndex, t.ManagedThreadId);
                    LogHelper.LogT2.LogWarn(msg1, "int AsyProcessor.PushMessage(IT2ESBMessage)");                    
                }

                // One Set can cover several pushes, because the auto-reset event stays signalled
                // until the worker's next wait and the worker then drains everything queued.
                doEvent.Set();
            }

            return msgCount;
        }

        private void DealMethod()
        {
            while (!IsStoped)
            {
                IT2ESBMessage msg = null;
                int count = 0;

                if (doEvent.WaitOne(this.Timeout))
                {
                    if (IsStoped)
                    {
                        break;
                    }

                    // With no OnReceived handler the signal is consumed and queued messages stay
                    // in the queue until a later wake finds a handler.
                    if (OnReceived != null)
                    {
                        // Loops on the count left after this dequeue. With 3 queued, count goes 2,
                        // 1, 0, so three messages are delivered in one wake.
                        do
                        {
                            lock (qLock)
                            {
                                // Dispose sets pendingMsgs to null under this same lock; this
                                // break leaves the do loop.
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
                                // The handler runs outside qLock, so pushes can go on while a
                                // message is being handled.
                                OnReceived(this, msg);

                                // Once OnMessageDone is subscribed, disposing the message is left
                                // to it; otherwise the worker disposes it right after OnReceived.
                                if (OnMessageDone != null)
                                {
                                    OnMessageDone(this, msg);
                                }
                                else
                                {
                                    msg.Dispose();
                                }                                
                            }

                        } while (count > 0);
                    }
                }
            }
        }
    }
}
