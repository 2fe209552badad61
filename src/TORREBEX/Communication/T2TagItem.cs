/*
 * Adapts a CT2TagItem to IT2TagItem by passing each get, set, count and existence call unchanged
 * to the wrapped item, with raw-data reads and writes going to its Ex variants. The tag number is
 * not read from the wrapped item; it is kept in the wrapper and can only be assigned inside this
 * assembly.
 */
namespace TORREBEX.Communication
{
	public class T2TagItem : IT2TagItem
	{
		private hundsun.t2sdk.CT2TagItem tagItem;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private int tag;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal T2TagItem(hundsun.t2sdk.CT2TagItem mgrTagItem)
		{
			// A null argument leaves tagItem null, and no method checks for it, so any later call
			// throws NullReferenceException; callers must pass a live item.
			this.tagItem = null;
			if (mgrTagItem != null)
				this.tagItem = mgrTagItem;
		}

		/// <summary>
		/// Starts at 0 and changes only through the internal setter, so code that wraps an item has
		/// to assign Tag itself; the debugger hides the backing field and shows this property
		/// instead.
		/// </summary>
		public int Tag
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => this.tag;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal set => this.tag = value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public string GetString(int index)
		{
			return this.tagItem.GetString(index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public int GetInt(int index)
		{
			return this.tagItem.GetInt(index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public byte[] GetRawData(int index)
		{
			// Reads through GetRawDataEx, the same call family SetRawData writes with, and
			// GetRawDataLen gives the length at the same index.
			return this.tagItem.GetRawDataEx(index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public int GetRawDataLen(int index)
		{
			return this.tagItem.GetRawDataLen(index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetString(string value, int index)
		{
			this.tagItem.SetString(value, index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetInt(int value, int index)
		{
			this.tagItem.SetInt(value, index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetRawData(byte[] rawData)
		{
			// Unlike SetString and SetInt this takes no index, so where the data lands is decided
			// by CT2TagItem.SetRawDataEx.
			this.tagItem.SetRawDataEx(rawData);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public int GetCount()
		{
			return this.tagItem.GetCount();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool IsExist(int index)
		{
			return this.tagItem.IsExist(index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetStringAtTail(string value)
		{
			this.tagItem.SetStringAtTail(value);
		}
	}
}
