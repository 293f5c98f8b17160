/*
 * Keeps the shared pool of NodeByteArray buffers and hands them out by size. A free buffer is
 * reused when one fits; otherwise a new one is allocated and registered. Every pool scan runs
 * under the lock on the pool list, which NodeByteArray.Release also takes when a buffer's count
 * falls to zero. Debug and Dump log the counters and every pooled buffer.
 */
using System.Collections.Generic;

namespace NodeNet
{
	public static class NodeByteArrays
	{
		internal static List<NodeByteArray> arrays;

		static NodeByteArrays()
		{
			NodeByteArrays.arrays = new List<NodeByteArray>();
		}

		public static void Debug(string where)
		{
			Node.Log(string.Concat(where, " NodeByteArray.InUse=", NodeByteArray.InUse.ToString(), ", Allocated=", NodeByteArray.Allocated.ToString(), ", arrays.Count=", NodeByteArrays.arrays.Count.ToString()), "Debug", 99);
			// Asserts when more buffers are counted as in use than were ever allocated.
			if (NodeByteArray.InUse > NodeByteArray.Allocated)
			{
				NodeNet.Assert.Fail(string.Concat("NodeByteArray.InUse=", NodeByteArray.InUse.ToString(), " but we've only allocated ", NodeByteArray.Allocated.ToString(), " arrays.Count=", NodeByteArrays.arrays.Count.ToString()));
			}
		}

		public static NodeByteArray GetBytes(byte[] data, int offset, int length)
		{
			// The rounded size is always larger than length, so Append always fits and its result
			// is not needed.
			NodeByteArray nodeByteArray = NodeByteArrays.GetBytes(length);
			nodeByteArray.Append(data, offset, length);
			return nodeByteArray;
		}

		public static NodeByteArray GetBytes(int size)
		{
			lock (NodeByteArrays.arrays)
			{
				NodeByteArray nodeByteArray = null;
				// Rounds to the largest multiple of 1024 not above size + 1024, since the mask
				// clears the low ten bits and the sign bit. The result is always larger than the
				// request: 100 gives 1024, 1024 gives 2048 and 1500 gives 2048.
				size = size + 1024 & 2147482624;
				int count = NodeByteArrays.arrays.Count;
				int bestSize = 2147483647;
				// An exact-size free buffer is taken at once. Otherwise the smallest free buffer
				// larger than the request is remembered as the best fit.
				for (int i = 0; i < count; i++)
				{
					NodeByteArray candidate = NodeByteArrays.arrays[i];
					if (candidate.ReferenceCount == 0)
					{
						int candidateSize = candidate.Size;
						if (candidateSize == size)
						{
							candidate.AddRefFromZero();
							candidate.Position = 0;
							return candidate;
						}
						if (candidateSize > size && candidateSize < bestSize)
						{
							bestSize = candidateSize;
							nodeByteArray = candidate;
						}
					}
				}
				if (nodeByteArray != null)
				{
					nodeByteArray.AddRefFromZero();
					nodeByteArray.Position = 0;
					return nodeByteArray;
				}
				// No free buffer fits, so a new one is allocated, counted and added to the pool
				// already holding one reference.
				nodeByteArray = new NodeByteArray();
				nodeByteArray.Buffer = new byte[size];
				NodeByteArray.Allocated++;
				NodeByteArray.AllocatedBytes = NodeByteArray.AllocatedBytes + size;
				nodeByteArray.AddRefFromZero();
				NodeByteArrays.arrays.Add(nodeByteArray);
				return nodeByteArray;
			}
		}

		public static void Dump(string title)
		{
			lock (NodeByteArrays.arrays)
			{
				Node.Log(title, "Dump", 183);
				int count = NodeByteArrays.arrays.Count;
				for (int i = 0; i < count; i++)
				{
					Node.Log(string.Concat("  ", i.ToString(), " ref=", NodeByteArrays.arrays[i].ReferenceCount.ToString(), " Size=", NodeByteArrays.arrays[i].Size.ToString("#,##0")), "Dump", 187);
				}
				Node.Log(string.Concat("InUse = ", NodeByteArray.InUse.ToString(), "blocks with ", NodeByteArray.InUseBytes.ToString("#,##0"), " total bytes"), "Dump", 189);
				Node.Log(string.Concat("Allocated = ", NodeByteArray.Allocated.ToString(), "blocks with ", NodeByteArray.AllocatedBytes.ToString("#,##0"), " total bytes"), "Dump", 190);
			}
		}
	}
}
