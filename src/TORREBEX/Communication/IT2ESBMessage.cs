/*
 * Contract for one disposable bus message. Header values such as function, packet, routing and
 * error fields are properties, and the body is a set of numbered tags whose values can be read,
 * set, counted and walked in order.
 */
using System;

namespace TORREBEX.Communication;

public interface IT2ESBMessage : IDisposable
{
	byte[] MsgBuffer { get; set; }

	byte[] MsgBody { get; set; }

	byte PacketType { get; set; }

	int PacketID { get; set; }

	int FunctionID { get; set; }

	int ReturnCode { get; set; }

	int ErrorNo { get; set; }

	string ErrorInfo { get; set; }

	int SystemNo { get; set; }

	int SubSystemNo { get; set; }

	int BranchNo { get; set; }

	string BranchNoString { get; set; }

	int CompanyNo { get; set; }

	int SenderID { get; set; }

	string OspfName { get; set; }

	string NeighborName { get; set; }

	string ServerName { get; set; }

	string PluginID { get; set; }

	int ConnectID { get; set; }

	int MemberNO { get; set; }

	byte Priority { get; set; }

	int LivingTime { get; set; }

	byte TTL { get; set; }

	string Language { get; set; }

	long SerialNumber { get; set; }

	bool IsDisposed { get; set; }

	/// <summary>
	/// BeginTour starts a walk over the tags, and GetItem(next) and NextItem continue it, while
	/// GetItem(int) looks a tag up directly.
	/// </summary>
	void BeginTour();

	IT2TagItem GetItem(bool next = true);

	bool NextItem();

	IT2TagItem GetItem(int fieldTag);

	/// <summary>
	/// A tag can hold several values: index picks one and defaults to 0, and GetCount gives how
	/// many there are.
	/// </summary>
	int GetInt(int fieldTag, int index = 0);

	string GetString(int fieldTag, int index = 0);

	byte[] GetRawData(int fieldTag, int index = 0);

	void SetString(int fieldTag, string value, int index = 0);

	void SetInt(int fieldTag, int value, int index = 0);

	/// <summary>
	/// Unlike SetString and SetInt, raw data takes no index.
	/// </summary>
	void SetRawData(int fieldTag, byte[] value);

	int GetCount(int fieldTag);

	bool IsExist(int fieldTag, int index);

	void SetStringAtTail(int fieldTag, string value);

	void SetBuffer(byte[] messageBuffer);

	byte[] GetBuffer();

	byte[] GetInternalBuffer();

	bool IsExist(int tag);

	void Prepare(int packetType, int funcID);

	void ChangeReq2AnsMessage();

	void ExpectResponse(bool needResponse);

	void RemoveTag(int tag);

	void SetCompressID(int compressID);

	void AddTimeStamp(string text);

	/// <summary>
	/// Overload next to object.Equals that adds a flag for also comparing content.
	/// </summary>
	bool Equals(IT2ESBMessage dest, bool compareContent);

	/// <summary>
	/// The default tag is T2ESBTag.Block_Message cast to int.
	/// </summary>
	IT2UnPacker GetUnPacker(int tag = (int)T2ESBTag.Block_Message);

	string GetErrorInfoUTF8();
}
