/*
 * Contract for a disposable publisher tied to a client, a server and a topic list. It sends either
 * an unpacker's record set or raw bytes with a filter set to a named topic.
 */
using System;
using System.Collections.Generic;

namespace TORREBEX.Communication;

public interface IMC2Publisher : IDisposable
{
	bool Disposed { get; }

	string ClientName { get; }

	string Name { get; }

	string ServerAddress { get; }

	List<TopicInfo> Topics { get; }

	/// <summary>
	/// Each overload adds one trailing argument to the one before it: first a timeout, then an out
	/// reply unpacker, then a time-stamp flag.
	/// </summary>
	void Publish(string topicName, IT2UnPacker unpacker);

	void Publish(string topicName, IT2UnPacker unpacker, int timeout);

	void Publish(string topicName, IT2UnPacker unpacker, int timeout, out IT2UnPacker bizUnPack);

	void Publish(string topicName, IT2UnPacker unpacker, int timeout, out IT2UnPacker bizUnPack, bool addTimeStamp);

	/// <summary>
	/// Raw-byte family: the filter set travels with the payload, and the same timeout, reply and
	/// time-stamp overloads follow.
	/// </summary>
	void Publish(string topicName, IMC2Filter filter, byte[] data);

	void Publish(string topicName, IMC2Filter filter, byte[] data, int timeout);

	void Publish(string topicName, IMC2Filter filter, byte[] data, int timeout, out IT2UnPacker bizUnPack);

	void Publish(string topicName, IMC2Filter filter, byte[] data, int timeout, out IT2UnPacker bizUnPack, bool addTimeStamp);

	uint GetLastPublishNo(string topicName);
}
