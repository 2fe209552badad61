namespace TORREBEX.Communication;

/// <summary>
/// Backed by sbyte, so a member casts directly to the sbyte fieldType that AddField takes and
/// GetColType returns.
/// </summary>
public enum T2PackerFieldType : sbyte
{
	TYPE_STRING = 83,
	TYPE_INT = 73,
	TYPE_LONG = 76,
	TYPE_DOUBLE = 68,
	TYPE_CHAR = 67,
	TYPE_RAW = 82,
	TYPE_FLOAT = 70,
	TYPE_PACKER = 80
}
