/*
 * Contract for a disposable packer that builds a binary record set. Datasets and typed fields are
 * declared, then values are added, and the result is read from PackerBuffer and PackerLength or
 * turned back into an IT2UnPacker.
 */
using System;
using System.Collections.Generic;

namespace TORREBEX.Communication;

public interface IT2Packer : IDisposable
{
	byte[] PackerBuffer { get; }

	int PackerLength { get; }

	int PackerSize { get; }

	int PackerVersion { get; }

	void BeginPack();

	void BeginPack(string datasetName);

	void EndPack();

	int NewDataset(string datasetName, int returnCode = 0);

	void SetBuffer(byte[] buffer, int totalLen);

	/// <summary>
	/// Takes the concrete T2Packer, not IT2Packer, so another implementation of this interface
	/// cannot be passed.
	/// </summary>
	void CopyTo(T2Packer packer);

	void CopyFrom(IT2UnPacker unpacker);

	void SetReturnCode(uint returnCode);

	void AddFieldInt(string fieldName);

	void AddFieldInt64(string fieldName);

	/// <summary>
	/// Width defaults to 16000000 and scale to 4, and AddField uses the same defaults.
	/// </summary>
	void AddFieldStr(string fieldName, int fieldWidth = 16000000);

	void AddFieldDouble(string fieldName, int fieldScale = 4);

	void AddFieldChar(string fieldName);

	void AddFieldRaw(string fieldName, int fieldWidth = 16000000);

	void AddField(string fieldName, T2PackerFieldType fieldType = T2PackerFieldType.TYPE_STRING, int fieldWidth = 16000000, int fieldScale = 4);

	/// <summary>
	/// Overloads are chosen by static type: a short binds to int, a float to double, and a value
	/// typed object fits none of them, which AddField(string, object) covers.
	/// </summary>
	void AddValue(string value);

	void AddValueUTF8(string value);

	void AddValue(int value);

	void AddValue(long value);

	void AddValue(double value);

	void AddValue(sbyte value);

	void AddValue(decimal value);

	void AddValue(char value);

	void AddValue(byte[] value);

	void AddBytesToStringField(byte[] value);

	/// <summary>
	/// Takes names and values as two parallel lists.
	/// </summary>
	void AddFields(List<string> fieldNames, List<object> fieldValues);

	void AddField(string fieldName, object fieldValue);

	void AddField(string fieldName, sbyte fieldType, object fieldValue);

	void AddField(string fieldName, sbyte fieldType, int fieldWidth, object fieldValue);

	void AddField(string fieldName, sbyte fieldType, int fieldWidth, int fieldScale, object fieldValue);

	/// <summary>
	/// These four Obsolete methods each have a replacement property named in their messages:
	/// PackerBuffer, PackerLength, PackerSize and PackerVersion. Calls to them produce an Obsolete
	/// warning.
	/// </summary>
	[Obsolete("建议使用PackerBuffer属性获取打包器的二进制数据流")]
	byte[] GetPackBuf();

	[Obsolete("建议使用PackerLength属性获取打包结果长度")]
	int GetPackLen();

	[Obsolete("建议使用PackerSize属性获取打包结果缓冲区大小")]
	int GetPackBufSize();

	[Obsolete("建议使用PackerVersion属性获取打包器的版本")]
	int GetVersion();

	IT2UnPacker UnPack();

	void ClearDataSet();
}
