/*
 * Runs one background worker that hands queued messages to subscribers in arrival order. Enqueue
 * adds a message under a lock and sets an auto-reset event. The worker waits on that event, then
 * drains the whole queue, passing each message to OnReceived and then to AfterReceived or Dispose.
 * Start must be called once before any message is dispatched, and Stop ends the loop by setting
 * the stop flag and waking the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Messaging;
using TORREBEX.Communication;

namespace App.Dispatching;

internal class MessageDispatcher : IDisposable
{
	private Thread _workerThread;

	private AutoResetEvent _signal;

	private Queue<IT2ESBMessage> _queue;

	private object _queueLock;

	private int _waitTimeout;

	private bool IsStopping { get; set; }

	public event OnReceivedEventHandler OnReceived;

	public event ReceivedMessageHandler AfterReceived;

	public int WaitTimeout
	{
		get
		{
			return _waitTimeout;
		}
		set
		{
			_waitTimeout = value;
		}
	}

	public int Id { get; set; }

	public MessageDispatcher()
	{
		_queueLock = new object();
		// A timeout of -1 makes WaitOne block until signalled, so the worker only wakes on Enqueue
		// or Stop.
		_waitTimeout = -1;
		_queue = new Queue<IT2ESBMessage>(10);
		_workerThread = new Thread(DispatchLoop);
		_workerThread.IsBackground = true;
		_signal = new AutoResetEvent(initialState: false);
	}

	public void Dispose()
	{
		if (_workerThread != null)
		{
			Stop();
			_workerThread = null;
		}
		if (_signal != null)
		{
			_signal.Dispose();
			_signal = null;
		}
		if (_queue != null)
		{
			_queue.Clear();
			_queue = null;
		}
	}

	public void Start()
	{
		_workerThread.Start();
	}

	public void Stop()
	{
		IsStopping = true;
		_signal.Set();
	}

	/// <summary>
	/// Returns the queue length right after adding the message; for a null message nothing is
	/// queued and the current length is returned without taking the lock.
	/// </summary>
	public int Enqueue(IT2ESBMessage message)
	{
		int count = _queue.Count;
		if (message != null)
		{
			lock (_queueLock)
			{
				_queue.Enqueue(message);
				count = _queue.Count;
			}
			// A length above one means the worker has not yet drained earlier messages, so the
			// backlog is logged together with the dispatcher Id and the worker's thread id.
			if (count > 1)
			{
				string warning = string.Format(StringTable.StringResources.GetString(9936), count, Id, _workerThread.ManagedThreadId);
				TORREBEX.Communication.LogHelper.LogT2.LogWarn(warning, StringTable.StringResources.GetString(10070));
			}
			_signal.Set();
		}
		return count;
	}

	private void DispatchLoop()
	{
		// Several Set calls before the worker wakes leave a single signal, so each wake-up drains
		// the queue in the inner loop.
		while (!IsStopping)
		{
			IT2ESBMessage message = null;
			int count = 0;
			if (!_signal.WaitOne(WaitTimeout))
			{
				continue;
			}
			if (IsStopping)
			{
				break;
			}
			// With no OnReceived subscriber the queue is left untouched, and its messages wait for
			// a later signal.
			if (OnReceived == null)
			{
				continue;
			}
			do
			{
				lock (_queueLock)
				{
					if (_queue == null)
					{
						break;
					}
					// Count is read and decremented under the lock. For example, with three queued
					// messages the passes see 3, 2 and 1, and the loop stops after the third
					// dequeue leaves 0.
					count = _queue.Count;
					if (count > 0)
					{
						message = _queue.Dequeue();
						count--;
					}
				}
				if (message == null)
				{
					continue;
				}
				OnReceived(this, message);
				// The dispatcher disposes the message itself only when there is no AfterReceived
				// subscriber or the message is already disposed, so AfterReceived takes over its
				// lifetime.
				if (AfterReceived != null && !message.IsDisposed)
				{
					if (message != null && !message.IsDisposed)
					{
						AfterReceived(this, message);
					}
				}
				else
				{
					message.Dispose();
				}
			}
			while (count > 0);
		}
	}
}
