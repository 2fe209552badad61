/*
 * Declares the delegate types for the communication layer's callbacks and events, plus the enums
 * for login session state and connection state.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TORREBEX.Communication;

public delegate void OnAsyncDealHandler<T>(object sender, T data);

public delegate void OnAutoReconnectErrorEventHandler(object sender, EventArgs e);

public delegate void OnCanceldEventHandler();

public delegate void OnCloseEventHandler(object sender, EventArgs e);

/// <summary>
/// Returns int, so when several handlers are attached, raising the event yields only the last
/// handler's value; OnFilePieceDoneDelegate works the same way.
/// </summary>
public delegate int OnConnectErrorEventHandler(IT2DataHandler sender, ConnectErrorEventArgs e);

public delegate int OnFilePieceDoneDelegate(PieceDoneInfo pieceDoneInfo);

public delegate void OnProgressChangeEventHandler(int oneFileProgress, int allFileProgress, string errorInfo);

public delegate void OnReceivedDataSetDelegate(IT2ESBMessage esbmsg, DataSet dataSet);

public delegate void OnReceivedDataTableDelegate(IT2ESBMessage esbmsg, DataTable dataTable);

public delegate void OnReceivedEventHandler(object sender, IT2ESBMessage esbmsg);

public delegate void OnReceivedObjectEventHandler(IT2ESBMessage esbmsg, object obj);

/// <summary>
/// Published data arrives as raw bytes, together with the subscribe ID and extra receive data.
/// </summary>
public delegate void OnReceivedPubMsgEventHandler(int subscribeID, byte[] data, SubscribeRecvData appendData);

public delegate void OnRecvFileListEventHandler(object sender, List<T2UpdateFileInfo> filelist);

public delegate void OnRecvTickMsgEventHandler(int subscribeID, string tickMsgInfo);

public delegate void OnRegisterEventHandler(object sender, EventArgs e);

public delegate void OnUpdateErrorEventHandler(object sender, int errorNo, string errorInfo);

public enum SessionStatus
{
	NotLogin = 0,
	Loging = 1,
	LogedIn = 2,
	LogedOut = 3,
	KickedOut = 4
}

/// <summary>
/// Each value after Disconnected is a distinct bit, from 1 through 0x40, so states can be combined
/// with |. The enum lacks the Flags attribute, so ToString on a combination such as 6 prints the
/// number.
/// </summary>
public enum T2ConnectionStatus
{
	Disconnected = 0,
	Connecting = 1,
	Connected = 2,
	SafeConnecting = 4,
	SafeConnected = 8,
	Registering = 0x10,
	Registered = 0x20,
	Rejected = 0x40
}
