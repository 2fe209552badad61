/*
 * Mutable bookkeeping for a single transfer, kept in plain fields behind get/set method pairs with
 * no validation or locking. Nothing here reads files or moves bytes. Callers must advance the
 * offset and replace the buffer themselves, and they decide what values such as offset against
 * size mean.
 */
using System.Runtime.CompilerServices;

namespace Transfers
{
	/// <summary>
	/// Holds the progress of one file transfer: the target name and path, the total size, the byte
	/// offset reached so far, the piece length, the current data buffer and a label.
	/// </summary>
	internal class TransferState
	{
		private string fileName;

		private long fileSize;

		private int pieceLength;

		/// <summary>
		/// Holds the current piece. GetData hands back the same array reference, so writes through
		/// it change this state.
		/// </summary>
		private byte[] data;

		private string filePath;

		/// <summary>
		/// Bytes handled so far. No setter checks it against fileSize or keeps it from going
		/// negative.
		/// </summary>
		private long offset;

		private string label;

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public string GetFileName()
		{
			return this.fileName;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetFileName(string value)
		{
			this.fileName = value;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public long GetFileSize()
		{
			return this.fileSize;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetFileSize(long value)
		{
			this.fileSize = value;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int GetPieceLength()
		{
			return this.pieceLength;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetPieceLength(int value)
		{
			this.pieceLength = value;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] GetData()
		{
			return this.data;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetData(byte[] value)
		{
			this.data = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public string GetFilePath()
		{
			return this.filePath;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetFilePath(string value)
		{
			this.filePath = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public long GetOffset()
		{
			return this.offset;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetOffset(long value)
		{
			this.offset = value;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetLabel()
		{
			return this.label;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetLabel(string value)
		{
			this.label = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public TransferState()
		{
			this.fileName = string.Empty;
			this.fileSize = 0L;
			this.pieceLength = 0;
			this.data = null;
			this.filePath = string.Empty;
			this.offset = 0L;
		}
	}
}
