/*
 * Contract for a disposable client handle to a T2 server. It loads configuration, connects with
 * optional certificate and auto-reconnect settings, and sends request messages either
 * synchronously or with callbacks. Replies come back as raw IT2ESBMessage objects, as DataTable or
 * DataSet, or deserialized into typed objects. The same handle hands out messages, packers,
 * unpackers and further handlers through Get and Release pairs. It also creates publishers,
 * subscribers and file updaters, can keep a record of recent messages, and raises events for
 * registration, close, receipt and connect errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using hundsun.t2sdk;

namespace TORREBEX.Communication;

public interface IT2DataHandler : IDisposable
{
	bool Initialed { get; }

	bool Connected { get; }

	string ConfigFile { get; }

	T2Configuration Configuration { get; set; }

	int ConnectStatus { get; }

	string StatusDescription { get; }

	int ServerLoad { get; }

	string ServerAddress { get; }

	string RealAddress { get; }

	string SelfAddress { get; }

	string SelfMac { get; }

	string ServerID { get; }

	int ConnectID { get; }

	int ServerCount { get; }

	bool MultiServers { get; set; }

	bool NeedAutoReconnect { get; set; }

	uint AutoReconnectInterval { get; set; }

	uint AutoReconnectTimeOut { get; set; }

	T2FileService FileService { get; }

	T2FileUpdater FileUpdater { get; }

	SessionManager SessionManager { get; }

	CT2Connection Connection { get; }

	bool NeedRecordMsg { get; set; }

	int RecordCount { get; set; }

	bool PauseRecord { get; set; }

	bool NeedRecordMsgToFile { get; set; }

	string MsgRecordDirecotory { get; set; }

	int MsgRecordFileSize { get; set; }

	bool ManualRecycleSyncAnswer { get; set; }

	uint AsyncMonitorInterval { get; set; }

	event OnRegisterEventHandler OnRegister;

	event OnCloseEventHandler OnClose;

	event OnReceivedEventHandler OnReceived;

	event OnAutoReconnectErrorEventHandler OnAutoReconnectError;

	event OnConnectErrorEventHandler OnConnectError;

	/// <summary>
	/// Clone and GetT2DataHandler both return another IT2DataHandler with a 10000 default timeout;
	/// GetT2DataHandler has ReleaseT2DataHandler as its counterpart.
	/// </summary>
	IT2DataHandler Clone(uint timeout = 10000u);

	T2FileUpdater InitFileUpdater(int timeout);

	/// <summary>
	/// The default paths are relative and use Windows backslashes, and the default topic equals
	/// T2DefaultConfig.UPDATE_TOPIC. A call with no arguments binds here, because the int overload
	/// above has no default.
	/// </summary>
	T2FileUpdater InitFileUpdater(string topicName = "secu.file_update", string scanDir = ".\\", string updateDir = "update\\download", string filterDir = "", int timeout = 30000, SubRouteInfo routerInfo = null);

	/// <summary>
	/// Defaults are a 30000 timeout and receive queue lengths of 256 initial and 512 step; the next
	/// overload adds a SubRouteInfo.
	/// </summary>
	MC2Subscriber GetSubscriber(string name, int timeout = 30000, int initRecvQLen = 256, int stepRecvQLen = 512);

	MC2Subscriber GetSubscriber(string name, SubRouteInfo subRouteInfo, int timeout = 30000, int initRecvQLen = 256, int stepRecvQLen = 512);

	/// <summary>
	/// Defaults are 10 messages, a 10000 timeout and resetNo false.
	/// </summary>
	MC2Publisher GetPublisher(string name, int msgCount = 10, int timeout = 10000, bool resetNo = false);

	/// <summary>
	/// Defaults to the file t2sdk.ini with license checking on.
	/// </summary>
	void Init(string configFile = "t2sdk.ini", bool checkLicense = true);

	/// <summary>
	/// Connect, ReConnect, SyncSend and Receive take uint timeouts, while GetDataTable, GetDataSet,
	/// OperateData and the timed AsyncSend take int, so an int variable needs a cast to call the
	/// former.
	/// </summary>
	void Connect(uint timeout = 10000u);

	void Connect(byte[] certBuffer, string certPwd, uint timeout = 10000u);

	string GenerateKey();

	void Connect(string configFile, uint timeout = 10000u);

	void ReConnect(uint timeout = 10000u);

	void Disconnect();

	void SetUserToken(string userToken);

	string GetConfigItemString(string section, string entry);

	int GetConfigItemInt(string section, string entry);

	/// <summary>
	/// saveToFile defaults to false here but to true in SaveConfiguration.
	/// </summary>
	void SetConfigItem(string section, string entry, string value, bool saveToFile = false);

	void SetConfigItem(string section, string entry, int value, bool saveToFile = false);

	void SaveConfiguration(bool saveToFile = true, string configFile = null);

	void SaveConfigItems(string configFile = null);

	void SetDecodeKey(string key);

	void SetMustDecodeItem(string section, string entry);

	void ClearRecord();

	List<IT2ESBMessage> GetLastRecordMsg();

	/// <summary>
	/// Builds and sends a request for functionNo; when not given, the packer defaults to null and
	/// each routing number to -1.
	/// </summary>
	IT2ESBMessage SyncSend(int functionNo, IT2Packer packer = null, uint timeout = 10000u, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1);

	/// <summary>
	/// Because esbmsg is passed by ref, the call may replace the caller's variable, so read results
	/// from that variable after the call, not from an earlier copy of it.
	/// </summary>
	void SyncSend(ref IT2ESBMessage esbmsg, uint timeout = 10000u);

	void SyncSend(ref IT2ESBMessage esbmsg, uint timeout, SendSettings settingss);

	/// <summary>
	/// Defaults to JustRemoveHandle; DoNothing is the only other T2ReceiveFlags value.
	/// </summary>
	IT2ESBMessage Receive(int packetID, uint timeout = 10000u, T2ReceiveFlags receiveTag = T2ReceiveFlags.JustRemoveHandle);

	/// <summary>
	/// TResp appears only in the return type and the new() constraint, so C# cannot infer it and
	/// both type arguments must be written out. The constraint also means TResp needs a public
	/// parameterless constructor.
	/// </summary>
	TResp SyncSend<TReq, TResp>(int functionNo, TReq req, IT2Packer packer = null, uint timeout = 10000u, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1) where TResp : new();

	TResp SyncSend<TReq, TResp>(IT2ESBMessage esbmsg, TReq req, uint timeout = 10000u) where TResp : new();

	/// <summary>
	/// The overloads that take an int timeout return an int; the others return nothing.
	/// </summary>
	void AsyncSend(int functionNo, OnReceivedEventHandler callback, IT2Packer packer = null, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1);

	void AsyncSend(IT2ESBMessage esbmsg, OnReceivedEventHandler callback);

	int AsyncSend(int functionNo, OnReceivedEventHandler callback, int timeout, IT2Packer packer = null, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1);

	int AsyncSend(IT2ESBMessage esbmsg, OnReceivedEventHandler callback, int timeout);

	/// <summary>
	/// TResp appears in no parameter, so it must always be given explicitly together with TReq.
	/// </summary>
	void AsyncSend<TReq, TResp>(int functionNo, TReq req, OnReceivedObjectEventHandler callback, IT2Packer packer = null, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1) where TResp : new();

	void AsyncSend<TReq, TResp>(IT2ESBMessage esbmsg, TReq req, OnReceivedObjectEventHandler callback) where TResp : new();

	IT2DataHandler GetT2DataHandler(uint timeout = 10000u);

	void ReleaseT2DataHandler(IT2DataHandler t2);

	/// <summary>
	/// Each Get in this group has a Release taking the same type: messages, packers and unpackers.
	/// A new message defaults to function 0 and routing numbers of -1.
	/// </summary>
	IT2ESBMessage GetT2Esbmsg(int functionNo = 0, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1);

	IT2Packer GetT2Packer();

	IT2Packer GetT2Packer(int packerVersion);

	IT2UnPacker GetT2UnPacker();

	IT2UnPacker GetT2UnPacker(byte[] buffer);

	void ReleaseT2Esbmsg(IT2ESBMessage esbmsg);

	void ReleaseT2Packer(IT2Packer packer);

	void ReleaseT2UnPacker(IT2UnPacker unpacker);

	/// <summary>
	/// DataTable calls take a flat caption list, while GetDataSet's captionss is nested one level
	/// deeper.
	/// </summary>
	DataTable GetDataTable(int functionNo, List<string> fieldNames = null, List<object> fieldValues = null, List<string> captions = null, int timeout = 10000);

	DataTable GetDataTable(IT2ESBMessage esbmsg, List<string> fieldNames = null, List<object> fieldValues = null, List<string> captions = null, int timeout = 10000);

	/// <summary>
	/// Async table and set forms take no timeout; their callback receives the reply message along
	/// with the converted data.
	/// </summary>
	void AsyncGetDataTable(int functionNo, OnReceivedDataTableDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null);

	void AsyncGetDataTable(IT2ESBMessage esbmsg, OnReceivedDataTableDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null);

	DataSet GetDataSet(int functionNo, List<string> fieldNames = null, List<object> fieldValues = null, List<List<string>> captionss = null, int timeout = 10000);

	DataSet GetDataSet(IT2ESBMessage esbmsg, List<string> fieldNames = null, List<object> fieldValues = null, List<List<string>> captionss = null, int timeout = 10000);

	void AsyncGetDataSet(int functionNo, OnReceivedDataSetDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null);

	void AsyncGetDataSet(IT2ESBMessage esbmsg, OnReceivedDataSetDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null);

	void OperateData(int functionNo, List<string> fieldNames = null, List<object> fieldValues = null, int timeout = 10000);

	void OperateData(IT2ESBMessage esbmsg, List<string> fieldNames = null, List<object> fieldValues = null, int timeout = 10000);

	/// <summary>
	/// Serialization has overloads for one object, for a List&lt;T&gt;, and for writing into an
	/// existing packer by ref. Deserialization either creates a new T or fills one passed by ref.
	/// </summary>
	byte[] SerializeToPacker<T>(T obj);

	void SerializeToPacker<T>(T obj, ref IT2Packer packer);

	byte[] SerializeToPacker<T>(List<T> obj);

	T DeserializeFromPacker<T>(byte[] buffer) where T : new();

	void DeserializeFromPacker<T>(ref T obj, byte[] buffer);

	void PretreatFromAssembly(string path);

	void PretreatFromType(Type type);
}
