/*
 * Defines an exception hierarchy in which each error carries a numeric code and an info text.
 * T2Exception is the base, and the packer, unpacker, ESB-message and communication subclasses only
 * pass these values through. The communication variant also records a function number, a return
 * code and a packet id.
 */
using System;

namespace TORREBEX.Communication;

public class T2CommunicationException : T2Exception
{
	private int _functionNo;

	private int _returnCode;

	private int _packetId;

	public int FunctionNo
	{
		get
		{
			return _functionNo;
		}
		set
		{
			_functionNo = value;
		}
	}

	public int ReturnCode
	{
		get
		{
			return _returnCode;
		}
		set
		{
			_returnCode = value;
		}
	}

	public int PacketID
	{
		get
		{
			return _packetId;
		}
		set
		{
			_packetId = value;
		}
	}

	/// <summary>
	/// None of the constructors set PacketID; it can only be assigned through its property.
	/// </summary>
	public T2CommunicationException(int errNo, string errInfo)
		: base(errNo, errInfo)
	{
	}

	public T2CommunicationException(int functionNo, int errorNo, string errorInfo)
		: base(errorNo, errorInfo)
	{
		FunctionNo = functionNo;
	}

	public T2CommunicationException(int functionNo, int returnCode, int errorNo, string errorInfo)
		: base(errorNo, errorInfo)
	{
		FunctionNo = functionNo;
		ReturnCode = returnCode;
	}

	/// <summary>
	/// This method hides the base ToShortString rather than overriding it, so its format is used
	/// only when the object is typed as T2CommunicationException.
	/// </summary>
	public string ToShortString()
	{
		return string.Format(StringTable.StringResources.GetString(3626), ErrorNo, ErrorInfo);
	}
}
public class T2EsbMessageException : T2Exception
{
	public T2EsbMessageException(int errNo, string errInfo, Exception innerException = null)
		: base(errNo, errInfo, innerException)
	{
	}
}
public class T2Exception : Exception
{
	private int _errorNo;

	private string _errorInfo;

	public int ErrorNo
	{
		get
		{
			return _errorNo;
		}
		set
		{
			_errorNo = value;
		}
	}

	public string ErrorInfo
	{
		get
		{
			return _errorInfo;
		}
		set
		{
			_errorInfo = value;
		}
	}

	/// <summary>
	/// The info text also becomes the Exception Message, so ErrorInfo and Message start out equal.
	/// </summary>
	public T2Exception(int errNo, string errInfo)
		: base(errInfo)
	{
		_errorNo = errNo;
		_errorInfo = errInfo;
	}

	public T2Exception(int errNo, string errInfo, Exception innerException)
		: base(errInfo, innerException)
	{
		_errorNo = errNo;
		_errorInfo = errInfo;
	}

	public string ToShortString()
	{
		return string.Format(StringTable.StringResources.GetString(10160), ErrorNo, ErrorInfo);
	}
}
public class T2PackerException : T2Exception
{
	public T2PackerException(int errNo, string errInfo, Exception innerException = null)
		: base(errNo, errInfo, innerException)
	{
	}
}
public class T2UnPackerException : T2Exception
{
	public T2UnPackerException(int errNo, string errInfo, Exception innerException = null)
		: base(errNo, errInfo, innerException)
	{
	}
}
