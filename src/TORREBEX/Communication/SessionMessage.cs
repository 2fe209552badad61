/*
 * Holds a message header and two string-keyed parameter maps, all created empty on construction.
 * Clone builds an independent container with its own header and maps.
 */
using System.Collections.Generic;
namespace TORREBEX.Communication;

public class SessionMessage
{
	private MessageHeader _header;

	private IDictionary<string, object> _parameters;

	private IDictionary<string, object> _checkParams;

	public MessageHeader Header
	{
		get
		{
			return _header;
		}
		set
		{
			_header = value;
		}
	}

	public IDictionary<string, object> Parameters
	{
		get
		{
			return _parameters;
		}
		set
		{
			_parameters = value;
		}
	}

	public IDictionary<string, object> CheckParams
	{
		get
		{
			return _checkParams;
		}
		set
		{
			_checkParams = value;
		}
	}

	public SessionMessage()
	{
		Header = new MessageHeader();
		Parameters = new Dictionary<string, object>();
		CheckParams = new Dictionary<string, object>();
	}

	/// <summary>
	/// The header is copied through its own Clone, and a null header yields a clone of a fresh one.
	/// The dictionary values are copied by reference, so mutable values stay shared between the
	/// original and the clone.
	/// </summary>
	public SessionMessage Clone()
	{
		SessionMessage sessionMessage = new SessionMessage();
		sessionMessage.Header = (Header ?? sessionMessage.Header).Clone();
		foreach (string key in Parameters.Keys)
		{
			sessionMessage.Parameters.Add(key, Parameters[key]);
		}
		foreach (string key in CheckParams.Keys)
		{
			sessionMessage.CheckParams.Add(key, CheckParams[key]);
		}
		return sessionMessage;
	}
}
