/*
 * Holds one pooled, reference-counted byte buffer, plus process-wide counters of how many buffers
 * and bytes are allocated and in use. The pool hands a buffer out at count one, holders add
 * references with AddRef, and Release returns it to the free state at zero. A released buffer
 * stays in the pool list for reuse.
 */
using System;

namespace NodeNet
{
	public class NodeByteArray
	{
		public static long Allocated = 0;
		public static long AllocatedBytes = 0;
		public static long InUse = 0;
		public static long InUseBytes = 0;
		public byte[] Buffer;
		public int ReferenceCount;
		/// <summary>
		/// Write cursor for Append; the pool resets it to zero on each reuse.
		/// </summary>
		public int Position;

		public NodeByteArray()
		{
		}

		public void AddRef()
		{
			lock (this)
			{
				// Only an existing holder may add a reference; going up from zero is reserved for
				// the pool through AddRefFromZero.
				NodeNet.Assert.AreNotEqual(0, this.ReferenceCount);
				this.ReferenceCount++;
			}
		}

		internal void AddRefFromZero()
		{
			lock (this)
			{
				NodeNet.Assert.AreEqual(0, this.ReferenceCount);
				this.ReferenceCount = 1;
				NodeByteArray.InUse++;
				NodeByteArray.InUseBytes += this.Size;
			}
		}

		public bool Append(byte[] data, int offset, int length)
		{
			// A copy that would pass the end of the buffer is refused whole, and Position stays
			// unchanged.
			if (this.Position + length > this.Size)
			{
				return false;
			}
			Array.Copy(data, offset, this.Buffer, this.Position, length);
			this.Position += length;
			return true;
		}

		public void Release()
		{
			if (this.ReferenceCount == 0)
			{
				NodeNet.Assert.Fail("NodeByteArray.ReferenceCount is 0 and Release was called.");
			}
			if (this.ReferenceCount == 1)
			{
				// The last release takes the pool lock before the array's own lock, the same order
				// GetBytes uses when it reuses an array. It then rechecks the count, because
				// another thread may have changed it since the unlocked check.
				lock (NodeByteArrays.arrays)
				{
					lock (this)
					{
						if (this.ReferenceCount != 1)
						{
							this.Release();
							return;
						}
						this.ReferenceCount = 0;
					}
					NodeByteArray.InUse--;
					if (NodeByteArray.InUse < 0)
					{
						NodeNet.Assert.Fail();
					}
					NodeByteArray.InUseBytes -= this.Size;
				}
			}
			else
			{
				lock (this)
				{
					if (this.ReferenceCount > 1)
					{
						this.ReferenceCount--;
						if (this.ReferenceCount <= 0)
						{
							NodeNet.Assert.Fail();
						}
						return;
					}
				}
				// The count dropped to one or zero between the check and the lock; retrying sends
				// this call to the last-release or zero-count failure path.
				this.Release();
			}
		}

		public int Size
		{
			get
			{
				return this.Buffer.Length;
			}
		}
	}
}
