/*
 * Contract for a disposable unpacker that opens a packed buffer holding one or more datasets. It
 * selects a dataset by index or name, positions on rows, and reads columns through the inherited
 * IT2ResultSet members. It can also convert the data into a DataTable or DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TORREBEX.Communication;

public interface IT2UnPacker : IT2ResultSet, IDisposable
{
	string DatasetName { get; }

	byte[] PackerBuffer { get; }

	uint PackerLength { get; }

	int PackerVersion { get; }

	int DatasetCount { get; }

	/// <summary>
	/// RowCount is uint, but RowNo and Go use int.
	/// </summary>
	uint RowCount { get; }

	int RowNo { get; }

	[Obsolete("建议使用PackerVersion属性取打包格式版本")]
	int GetVersion();

	void Open(byte[] buffer);

	[Obsolete("建议使用DatasetCount属性获取待解包数据中结果集的个数")]
	int GetDatasetCount();

	void SetCurrentDatasetByIndex(int index);

	void SetCurrentDataset(string datasetName);

	[Obsolete("建议使用PackerBuffer属性获取正在解包的二进制数据流")]
	byte[] GetPackBuf();

	[Obsolete("建议使用PackerLength属性获取正在解包数据的长度")]
	uint GetPackLen();

	[Obsolete("建议使用RowCount属性获取当前结果集的记录条数")]
	uint GetRowCount();

	void First();

	void Last();

	void Go(int row);

	sbyte GetColTypeByName(string columnName);

	int GetColScaleByName(string columnName);

	int GetColWidthByName(string columnName);

	byte[] GetBytesFromStringField(string columnName);

	/// <summary>
	/// ToDataSet takes its captions as a list of lists; ToDataTableUTF8 is the UTF8 sibling of
	/// ToDataTable.
	/// </summary>
	DataSet ToDataSet(List<List<string>> captionss);

	DataTable ToDataTable(List<string> captions);

	DataTable ToDataTableUTF8(List<string> captions);

	byte[] EncryptFields(List<string> fields);
}
