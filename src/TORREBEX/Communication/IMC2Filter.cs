/*
 * Disposable set of named string filters, read by position from 0 up to Count or by name, and
 * written one name and value pair at a time.
 */
using System;

namespace TORREBEX.Communication;

public interface IMC2Filter : IDisposable
{
	int Count { get; }

	string GetFilterName(int index);

	string GetFilterValue(int index);

	string GetFilterValue(string filterName);

	void SetFilter(string filterName, string filterValue);
}
