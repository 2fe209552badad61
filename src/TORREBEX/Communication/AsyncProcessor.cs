/*
 * Runs one background worker thread that drains a queue of disposable messages and hands each to
 * the OnReceived handlers. Producers call PushMessage, which enqueues under syncRoot and sets an
 * auto-reset event. The worker, once Start is called, waits on that event for up to Timeout
 * milliseconds and then dequeues and dispatches until the queue is empty. After OnReceived, a
 * message goes to OnMessageDone if any handler is attached; otherwise the worker disposes it. Stop
 * sets a flag and wakes the worker so it exits, and Dispose also disposes any messages still
 * queued.
 */
namespace TORREBEX.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public class AsyncProcessor<T> : IDisposable where T: IDisposable
    {
        private Thread workerThread;
        /// <summary>
        /// Auto-reset: several pushes before the worker wakes collapse into one wake-up, which is
        /// why the worker drains the whole queue instead of taking one message per signal.
        /// </summary>
        private AutoResetEvent signal;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool stopped;
        private Queue<T> queue;
        private object syncRoot;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OnAsyncDealHandler<T> receivedHandler;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OnAsyncDealHandler<T> messageDoneHandler;
        /// <summary>
        /// These are milliseconds passed to WaitOne, and the constructor's -1 means wait without
        /// limit.
        /// </summary>
        private int timeout;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int index;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string name;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int managedThreadId;
        /// <summary>
        /// A push that leaves more messages queued than this logs a warning; the default of 1 warns
        /// whenever two or more are waiting.
        /// </summary>
        private int threshold;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AsyncProcessor()
        {
            this.syncRoot = new object();
            this.timeout = -1;
            this.threshold = 1;
            this.queue = new Queue<T>(10);
            // The thread runs only after Start, and Start can succeed once, since Thread.Start
            // throws on a second call. IsBackground lets the process exit without waiting for the
            // thread.
            this.workerThread = new Thread(new ThreadStart(this.WorkerLoop));
            this.workerThread.IsBackground = true;
            this.signal = new AutoResetEvent(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Stop runs first because it calls signal.Set, and signal is disposed right after.
            if (this.workerThread != null)
            {
                this.Stop();
                this.workerThread = null;
            }
            if (this.signal != null)
            {
                this.signal.Dispose();
                this.signal = null;
            }
            // Queued messages never reached a handler, so they are disposed here. Nulling queue
            // under the lock makes the worker break out at its null check.
            lock (this.syncRoot)
            {
                if (this.queue != null)
                {
                    foreach (T message in this.queue)
                    {
                        message.Dispose();
                    }
                    this.queue.Clear();
                    this.queue = null;
                }
            }
        }

        public event OnAsyncDealHandler<T> OnReceived
        {
            [MethodImpl(MethodImplOptions.NoInlining)] add
            {
                // This is a lock-free add: the combined delegate is published only if the field
                // still equals the snapshot, and otherwise the loop retries with the value that
                // CompareExchange returned.
                OnAsyncDealHandler<T> current = this.receivedHandler;
                while (true)
                {
                    OnAsyncDealHandler<T> previous = current;
                    OnAsyncDealHandler<T> combined = (OnAsyncDealHandler<T>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<OnAsyncDealHandler<T>>(ref this.receivedHandler, combined, previous);
                    if (ReferenceEquals(current, previous))
                    {
                        return;
                    }
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)] remove
            {
                // This uses the same retry loop with Delegate.Remove; removing a handler that is
                // not attached leaves the field unchanged.
                OnAsyncDealHandler<T> current = this.receivedHandler;
                while (true)
                {
                    OnAsyncDealHandler<T> previous = current;
                    OnAsyncDealHandler<T> combined = (OnAsyncDealHandler<T>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<OnAsyncDealHandler<T>>(ref this.receivedHandler, combined, previous);
                    if (ReferenceEquals(current, previous))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Once any handler is attached here, the worker stops disposing messages, so these
        /// handlers become responsible for disposal.
        /// </summary>
        public event OnAsyncDealHandler<T> OnMessageDone
        {
            [MethodImpl(MethodImplOptions.NoInlining)] add
            {
                OnAsyncDealHandler<T> current = this.messageDoneHandler;
                while (true)
                {
                    OnAsyncDealHandler<T> previous = current;
                    OnAsyncDealHandler<T> combined = (OnAsyncDealHandler<T>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<OnAsyncDealHandler<T>>(ref this.messageDoneHandler, combined, previous);
                    if (ReferenceEquals(current, previous))
                    {
                        return;
                    }
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)] remove
            {
                OnAsyncDealHandler<T> current = this.messageDoneHandler;
                while (true)
                {
                    OnAsyncDealHandler<T> previous = current;
                    OnAsyncDealHandler<T> combined = (OnAsyncDealHandler<T>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<OnAsyncDealHandler<T>>(ref this.messageDoneHandler, combined, previous);
                    if (ReferenceEquals(current, previous))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The worker reads this on each wait, so a change applies from its next wait.
        /// </summary>
        public int Timeout
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.timeout;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.timeout = value;
            }
        }

        public int Index
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.index;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.index = value;
            }
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.name;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// The worker thread sets this when it begins running; it stays 0 until then. The threshold
        /// warning reports it.
        /// </summary>
        public int ManagedThreadId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.managedThreadId;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set
            {
                this.managedThreadId = value;
            }
        }

        public int Threshold
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.threshold;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.threshold = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            this.workerThread.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            this.SetStopped(true);
            this.signal.Set();
        }

        /// <summary>
        /// Returns the queue length after the enqueue; a null message is neither queued nor
        /// signalled, and the length read before it is returned. Example: with Threshold 1 and one
        /// message waiting, a push makes count 2, which is above 1, so a warning is logged before
        /// the signal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int PushMessage(T message)
        {
            int count = this.queue.Count;
            if (message != null)
            {
                lock (this.syncRoot)
                {
                    this.queue.Enqueue(message);
                    count = this.queue.Count;
                }
                if (count > this.threshold)
                {
                    string warning = string.Format(StringTable.StringResources.AVynxQFSHo(0x1e92), new object[] { this.Name, count, this.Index, this.ManagedThreadId });
                    LogHelper.LogT2.LogWarn(warning, StringTable.StringResources.AVynxQFSHo(0x1f26));
                }
                this.signal.Set();
            }
            return count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WorkerLoop()
        {
            this.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            while (!this.IsStopped())
            {
                // Reset on every pass, so a message from an earlier wake is never dispatched
                // again.
                T message = default(T);
                int count = 0;
                // WaitOne returns false on timeout, and then the loop only rechecks the stop flag.
                if (this.signal.WaitOne(this.Timeout))
                {
                    // Stop sets the flag before signalling, so a wake caused by Stop exits here
                    // without dispatching what is queued.
                    if (this.IsStopped())
                    {
                        return;
                    }
                    // With no OnReceived handler the wake is consumed but nothing is dequeued;
                    // messages stay queued until a later signal finds a handler.
                    if (this.receivedHandler != null)
                    {
                        do
                        {
                            lock (this.syncRoot)
                            {
                                if (this.queue == null)
                                {
                                    break;
                                }
                                count = this.queue.Count;
                                if (count > 0)
                                {
                                    message = this.queue.Dequeue();
                                    // After this, count is the number left behind this message.
                                    // Example: 3 queued gives 2, 1 and then 0 on successive
                                    // passes, so the loop ends after the third dispatch.
                                    count--;
                                }
                            }
                            // Handlers run outside the lock, so producers can keep pushing while a
                            // message is processed.
                            if (message != null)
                            {
                                this.receivedHandler(this, message);
                                if (this.messageDoneHandler != null)
                                {
                                    this.messageDoneHandler(this, message);
                                }
                                else
                                {
                                    message.Dispose();
                                }
                            }
                        }
                        while (count > 0);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsStopped()
        {
            return this.stopped;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetStopped(bool value)
        {
            this.stopped = value;
        }
    }
}
