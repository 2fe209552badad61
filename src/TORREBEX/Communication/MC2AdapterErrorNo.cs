/*
 * Adapter error codes numbered upward from 10800, ending with NoneIsSubscribed at 10809.
 */
namespace TORREBEX.Communication;

public enum MC2AdapterErrorNo
{
	IsInitialed = 10800,
	IstInitialed,
	IstConnected,
	CreateSubscriberError,
	CreatePublisherError,
	CantSubscribe,
	CantPublish,
	HasSubscribed,
	HastSubscribed,
	NoneIsSubscribed
}
