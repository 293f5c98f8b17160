using NodeNet;
using System;

namespace DokanNetMirror
{
	/// <summary>
	/// One chunk of a file's data (at most ReadCache.ChunkSize bytes at file offset Offset). A
	/// reader locks the chunks it copies from, so the block holding them is not unloaded meanwhile.
	/// </summary>
	public class ReadCacheChunk
	{
		public int Index;
		public long Offset;
		public int Length;
		public NodeByteArray Data;
		int nLocks;

		public void Lock()
		{
			lock (this)
			{
				nLocks++;
			}
		}

		public void Unlock()
		{
			lock (this)
			{
				nLocks--;
			}
		}

		public bool IsLocked()
		{
			return nLocks > 0;
		}

		/// <summary>
		/// Copies this chunk's bytes from file offset fileOffset on into buffer at bufferPos, as
		/// many as both have, and returns the count. For example, a chunk at 65536 of 65536 bytes,
		/// read from 70000 into a 4096-byte buffer at 0, gives 4096.
		/// </summary>
		public long Copy(byte[] buffer, long bufferPos, long fileOffset)
		{
			long from = fileOffset - Offset;
			long count = Length - from;
			if (count > buffer.Length - bufferPos)
				count = buffer.Length - bufferPos;
			if (from < 0 || count <= 0)
				return 0;
			Array.Copy(Data.Buffer, from, buffer, bufferPos, count);
			return count;
		}
	}
}
