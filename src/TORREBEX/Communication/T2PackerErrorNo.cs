/*
 * Packer error codes from 10200 to PackModeMismatch at 10210. T2UnPackerErrorNo also starts at
 * 10200, so a bare number from 10200 to 10203 fits both enums.
 */
namespace TORREBEX.Communication;

public enum T2PackerErrorNo
{
	FieldTypeNotMatch = 10200,
	IllegalType,
	RowAlignError,
	AddFieldError,
	TypeValueNotMatch,
	FieldValueMismatching,
	FieldNameMismatching,
	FieldOrderMismatching,
	FieldCountMismatching,
	CurrentRowNotDone,
	PackModeMismatch
}
