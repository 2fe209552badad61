/*
 * File update error codes from 11000, ending with IllegalPath at 11003.
 */
namespace TORREBEX.Communication;

public enum T2FileUpdateErrorNo
{
	T2UnConnected = 11000,
	CreateFileUpdateError,
	UpdateListEmpty,
	IllegalPath
}
