/*
 * Disposable description of one subscription: topic, start and replace flags, send interval,
 * filters with one or many values, returned fields and extra bytes.
 */
using System;
using System.Collections.Generic;

namespace TORREBEX.Communication;

public interface IMC2SubscribeParameter : IDisposable
{
	string TopicName { get; set; }

	bool FromNow { get; set; }

	bool Replace { get; set; }

	int SendInterval { get; set; }

	int FilterCount { get; }

	byte[] AppendData { get; set; }

	void SetFilter(string filterName, string filterValue);

	void SetFilter(string filterName, IEnumerable<string> filterValues);

	string GetFilterName(int index);

	string GetFilterValue(int index);

	string GetFilterValue(string fieldName);

	void SetReturnField(string fieldName);

	/// <summary>
	/// The update-number flag is set and read through this method pair, not through a property.
	/// </summary>
	void SetUpdateMsgNo(bool update);

	bool GetUpdateMsgNo();
}
