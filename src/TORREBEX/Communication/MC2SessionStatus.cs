/*
 * Subscriber session state, as read from IMC2Subscriber.SessionStatus, with values 0 to 2.
 */
namespace TORREBEX.Communication;

public enum MC2SessionStatus
{
	Disconnected = 0,
	Connecting = 1,
	Connected = 2
}
