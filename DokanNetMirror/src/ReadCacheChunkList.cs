using System.Collections.Generic;

namespace DokanNetMirror
{
	/// <summary>
	/// The chunks of one block, or the chunks one read has locked.
	/// </summary>
	public class ReadCacheChunkList : List<ReadCacheChunk>
	{
		public void AddChunk(ReadCacheChunk chunk)
		{
			Add(chunk);
		}

		/// <summary>
		/// The chunk with this index, or null.
		/// </summary>
		public ReadCacheChunk FindChunk(int index)
		{
			foreach (ReadCacheChunk chunk in this)
			{
				if (chunk.Index == index)
					return chunk;
			}
			return null;
		}

		public bool AreAnyChunksLocked()
		{
			foreach (ReadCacheChunk chunk in this)
			{
				if (chunk.IsLocked())
					return true;
			}
			return false;
		}
	}
}
