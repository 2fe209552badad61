/*
 * Contract for a disposable subscriber that subscribes to and cancels topics on a server. It
 * raises events for published messages and tick messages.
 */
using System;
using System.Collections.Generic;

namespace TORREBEX.Communication;

public interface IMC2Subscriber : IDisposable
{
	event OnReceivedPubMsgEventHandler OnPublished;

	event OnRecvTickMsgEventHandler OnTicked;

	List<TopicInfo> Topics { get; }

	List<SubscribeInfo> SubscribedTopics { get; }

	string ClientName { get; }

	string Name { get; }

	string ServerAddress { get; }

	MC2SessionStatus SessionStatus { get; }

	/// <summary>
	/// The returned int has the same type as the subscribeID passed to OnPublished, OnTicked and
	/// CancelSubscribe(int). The default timeout is 10000.
	/// </summary>
	int Subscribe(IMC2SubscribeParameter subscribeParam, uint timeout = 10000u);

	int Subscribe(IMC2SubscribeParameter subscribeParam, uint timeout, out IT2UnPacker bizUnPack, IT2Packer bizPack = null);

	/// <summary>
	/// The batch form defaults to a 30000 timeout and returns per-topic outcomes through the out
	/// list.
	/// </summary>
	void BatchSubscribe(List<BatchSubscribeParam> topics, out List<BatchSubscribeResult> results, uint timeout = 30000u);

	void CancelSubscribe(int subscribeID);

	void CancelSubscribe(string topicName);

	/// <summary>
	/// Parameterless overload, alongside cancelling by ID or by topic name.
	/// </summary>
	void CancelSubscribe();

	bool HasSubscribed(string topicName);
}
