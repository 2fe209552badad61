/*
 * Receive flags; JustRemoveHandle, value 1, is the default in IT2DataHandler.Receive.
 */
namespace TORREBEX.Communication;

public enum T2ReceiveFlags
{
	DoNothing = 0,
	JustRemoveHandle = 1
}
