/*
 * Contract for reading rows of a record set, one current row at a time. Each column is read by
 * position or by name as int, long, char, string, double, decimal or raw bytes.
 */
namespace TORREBEX.Communication;

public interface IT2ResultSet
{
	/// <summary>
	/// Obsolete twin of ColumnCount.
	/// </summary>
	[System.Obsolete("建议使用ColumnCount属性获取结果集的字段数")]
	int GetColCount();

	string GetColName(int columnNo);

	sbyte GetColType(int columnNo);

	int GetColScale(int columnNo);

	int GetColWidth(int columnNo);

	int FindColIndex(string columnName);

	/// <summary>
	/// Overload that adds a flag for throwing when the name is not found.
	/// </summary>
	int FindColIndex(string columnName, bool throwException);

	int GetIntByIndex(int columnNo);

	int GetInt(string columnName);

	/// <summary>
	/// Each typed getter has a second overload taking a default value of the same type. Strings
	/// also have UTF8 forms, and GetArray reads a named column as bytes.
	/// </summary>
	int GetIntByIndex(int columnNo, int defaultValue);

	int GetInt(string columnName, int defaultValue);

	long GetInt64ByIndex(int columnNo);

	long GetInt64(string columnName);

	long GetInt64ByIndex(int columnNo, long defaultValue);

	long GetInt64(string columnName, long defaultValue);

	char GetCharByIndex(int columnNo);

	char GetChar(string columnName);

	char GetCharByIndex(int columnNo, char defaultValue);

	char GetChar(string columnName, char defaultValue);

	string GetStrByIndex(int columnNo);

	string GetStr(string columnName);

	byte[] GetArray(string columnName);

	string GetStrByIndex(int columnNo, string defaultValue);

	string GetStrUTF8(string columnName);

	string GetStrByIndexUTF8(int columnNo);

	string GetStr(string columnName, string defaultValue);

	double GetDoubleByIndex(int columnNo);

	double GetDouble(string columnName);

	double GetDoubleByIndex(int columnNo, double defaultValue);

	double GetDouble(string columnName, double defaultValue);

	decimal GetDecimalByIndex(int columnNo);

	decimal GetDecimal(string columnName);

	decimal GetDecimalByIndex(int columnNo, decimal defaultValue);

	decimal GetDecimal(string columnName, decimal defaultValue);

	byte[] GetRawByIndex(int columnNo);

	byte[] GetRaw(string columnName);

	byte[] GetRawByIndex(int columnNo, byte[] defaultValue);

	byte[] GetRaw(string columnName, byte[] defaultValue);

	/// <summary>
	/// Row cursor members: Next, together with the WasNull, IsEOF and IsEmpty flags below.
	/// </summary>
	void Next();

	int ColumnCount { get; }

	bool WasNull { get; }

	bool IsEOF { get; }

	bool IsEmpty { get; }
}
