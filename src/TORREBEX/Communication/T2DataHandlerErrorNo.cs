/*
 * Data handler error codes numbered from 10000, ending with CloneMgrConfig at 10007.
 */
namespace TORREBEX.Communication;

public enum T2DataHandlerErrorNo
{
	T2UnInitialized = 10000,
	ReceivedDataCopyError,
	LicenseError,
	LicenseMismatchT2sdk,
	IllegalInparameter,
	BuildPackerError,
	EmptyOrIllegalMsgBody,
	CloneMgrConfig
}
