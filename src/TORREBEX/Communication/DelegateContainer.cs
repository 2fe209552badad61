/*
 * Hands out rolling numeric string ids and keeps at most one callback delegate per id, all guarded
 * by locks. Retrieving a callback also removes it, so each registration is consumed at most once.
 */
using System;
using System.Collections;

namespace TORREBEX.Communication;

public class DelegateContainer : IDisposable
{
	private Hashtable _callbacks;

	private object _callbackLock;

	private int _currentId;

	private object _idLock;

	private int _maxDelegateId;

	/// <summary>
	/// The setter ignores values below 1024 and int.MaxValue itself, so the old limit stays in
	/// place.
	/// </summary>
	public int MaxDelegateID
	{
		get
		{
			return _maxDelegateId;
		}
		set
		{
			if (value >= 1024 && value < int.MaxValue)
			{
				_maxDelegateId = value;
			}
		}
	}

	public DelegateContainer()
	{
		_callbacks = null;
		_callbackLock = null;
		_currentId = 0;
		_idLock = null;
		_maxDelegateId = 32767;
		_callbacks = new Hashtable(10);
		_callbackLock = new object();
		_idLock = new object();
	}

	public void Dispose()
	{
		if (_callbacks != null)
		{
			_callbacks.Clear();
			_callbacks = null;
		}
		if (_callbackLock != null)
		{
			_callbackLock = null;
		}
		if (_idLock != null)
		{
			_idLock = null;
		}
	}

	/// <summary>
	/// Ids run from 1 up to MaxDelegateID and then wrap. With the default 32767, the call after
	/// "32767" resets to 0 and returns "1".
	/// </summary>
	public string GetDelegateID()
	{
		lock (_idLock)
		{
			if (_currentId == MaxDelegateID)
			{
				_currentId = 0;
			}
			int nextId = _currentId + 1;
			_currentId = nextId;
			return nextId.ToString();
		}
	}

	/// <summary>
	/// Calls with a null or empty id or a null callback are ignored, and registering an existing id
	/// replaces its callback.
	/// </summary>
	public void AddOnReceivedCallbackHandler(string delegateID, Delegate callback)
	{
		lock (_callbackLock)
		{
			if (!string.IsNullOrEmpty(delegateID) && callback != null)
			{
				if (!_callbacks.Contains(delegateID))
				{
					_callbacks.Add(delegateID, callback);
				}
				else
				{
					_callbacks[delegateID] = callback;
				}
			}
		}
	}

	/// <summary>
	/// Returns null for an unknown id, and the same id also returns null on a second call because
	/// the first call removes it.
	/// </summary>
	public Delegate GetOnReceivedCallbackHandler(string delegateID)
	{
		lock (_callbackLock)
		{
			if (_callbacks.Contains(delegateID))
			{
				Delegate result = _callbacks[delegateID] as Delegate;
				_callbacks.Remove(delegateID);
				return result;
			}
			return null;
		}
	}
}
