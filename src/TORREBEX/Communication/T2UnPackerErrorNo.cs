/*
 * Unpacker error codes 10200 to 10203, numerically equal to the first four T2PackerErrorNo
 * members.
 */
namespace TORREBEX.Communication;

public enum T2UnPackerErrorNo
{
	IndexOverflow = 10200,
	FieldNotExists,
	UnPackerFailure,
	NullOrIllegalBuffer
}
