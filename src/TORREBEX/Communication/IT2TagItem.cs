/*
 * Contract for one tag of a message, whose values are read and written by index from 0, counted,
 * checked and appended.
 */
namespace TORREBEX.Communication;

public interface IT2TagItem
{
	int Tag { get; }

	string GetString(int index = 0);

	int GetInt(int index = 0);

	byte[] GetRawData(int index = 0);

	int GetRawDataLen(int index = 0);

	void SetString(string value, int index = 0);

	void SetInt(int value, int index = 0);

	/// <summary>
	/// Raw data is set for the whole tag with no index, unlike the other setters.
	/// </summary>
	void SetRawData(byte[] rawData);

	int GetCount();

	bool IsExist(int index);

	void SetStringAtTail(string value);
}
