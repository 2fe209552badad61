/*
 * Field type codes backed by sbyte, so each member casts without loss to the sbyte fieldType of
 * IT2Packer.AddField and compares with GetColType results.
 */
namespace TORREBEX.Communication;

public enum T2PackerFieldType : sbyte
{
	/// <summary>
	/// Several names share one value, and ToString on such a value returns one of them with no
	/// guarantee which.
	/// </summary>
	TYPE_STRING = 83, STRING = TYPE_STRING, LONG_FIELD = TYPE_STRING,
	TYPE_INT = 73, INT = TYPE_INT,
	TYPE_LONG = 76, TYPE_INT64 = TYPE_LONG,
	TYPE_DOUBLE = 68,
	TYPE_CHAR = 67, TYPE_CHARACTER = TYPE_CHAR,
	TYPE_RAW = 82, RAW = TYPE_RAW, BIN_FIELD = TYPE_RAW,
	TYPE_FLOAT = 70,
	TYPE_PACKER = 80
}
