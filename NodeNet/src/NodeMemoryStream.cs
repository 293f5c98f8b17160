/*
 * Implements the stream as one growable in-memory array with separate read and write positions.
 * Writes append at WritePos and grow the array to exactly the needed size when it is short;
 * growing also compacts the unread bytes to the front. Reads copy from ReadPos and advance it.
 * When the two positions meet, both reset to zero so the space is reused. Test walks these rules
 * through assertions.
 */
using System;

namespace NodeNet
{
	public class NodeMemoryStream : NodeAbstractStream
	{
		public int WritePos;
		public int ReadPos;
		private byte[] Data;

		public NodeMemoryStream(int length)
		{
			this.SetSize(length);
		}

		/// <summary>
		/// Ensures room for len more bytes past WritePos; the array is compacted only if it has to
		/// grow.
		/// </summary>
		public void Allocate(int len)
		{
			this.Resize(this.WritePos + len);
		}

		public byte[] GetData()
		{
			// Returns the live internal array. Only the bytes from ReadPos up to WritePos are
			// valid, and the array is replaced when the stream grows.
			return this.Data;
		}

		protected override int GetAvailable()
		{
			return this.WritePos - this.ReadPos;
		}

		public override void Move(int count)
		{
			this.ReadPos += count;
			// A full drain rewinds both positions, so a buffer that is read as fast as it is
			// written never grows.
			if (this.ReadPos == this.WritePos)
			{
				this.ReadPos = 0;
				this.WritePos = 0;
			}
		}

		public override int PeekBytes(byte[] dest, int destOffset, int count)
		{
			if (count < 0)
			{
				NodeNet.Assert.Fail(string.Concat("Count is ", count.ToString()));
			}
			// Clamps count to the unread bytes without moving ReadPos.
			if (this.ReadPos + count > this.WritePos)
			{
				count = this.WritePos - this.ReadPos;
			}
			Array.Copy(this.Data, this.ReadPos, dest, destOffset, count);
			return count;
		}

		private void Resize(int len)
		{
			if (this.Data.Length >= len)
			{
				return;
			}
			byte[] data = this.Data;
			// The new array leaves out the bytes already read. In Test, with ReadPos 1 and
			// WritePos 11 in an 11-byte array, writing 3 asks for 14 and allocates 13. It moves
			// the 10 unread bytes to the front and writes at 10, leaving WritePos at 13.
			len = len - this.ReadPos;
			this.WritePos = this.WritePos - this.ReadPos;
			this.Data = new byte[len];
			Array.Copy(data, this.ReadPos, this.Data, 0, this.WritePos);
			this.ReadPos = 0;
		}

		/// <summary>
		/// Nothing is pooled, so release has no work.
		/// </summary>
		public override void Release()
		{
		}

		public void SetSize(int size)
		{
			// Discards all contents and resets both positions.
			this.Data = new byte[size];
			this.ReadPos = 0;
			this.WritePos = 0;
		}

		public override int Write(byte[] data, int offset, int count)
		{
			if (count < 0)
			{
				NodeNet.Assert.Fail(string.Concat("Count is ", count.ToString()));
			}
			this.Resize(this.WritePos + count);
			Array.Copy(data, offset, this.Data, this.WritePos, count);
			this.WritePos += count;
			return count;
		}

		/// <summary>
		/// Exercises clamped peeks and reads, the reset to zero after a full drain, growth from 10
		/// to 11 bytes, and compaction on growth.
		/// </summary>
		public static void Test()
		{
			NodeMemoryStream nodeMemoryStream = new NodeMemoryStream(10);
			Assert.AreEqual(0, nodeMemoryStream.Length);
			Assert.AreEqual(0, nodeMemoryStream.WritePos);
			Assert.AreEqual(0, nodeMemoryStream.ReadPos);
			nodeMemoryStream.Write(new byte[3]);
			Assert.AreEqual(3, nodeMemoryStream.Length);
			Assert.AreEqual(3, nodeMemoryStream.WritePos);
			Assert.AreEqual(0, nodeMemoryStream.ReadPos);
			Assert.AreEqual(3, nodeMemoryStream.PeekBytes(new byte[10], 0, 10));
			Assert.AreEqual(3, nodeMemoryStream.Length);
			Assert.AreEqual(3, nodeMemoryStream.WritePos);
			Assert.AreEqual(0, nodeMemoryStream.ReadPos);
			Assert.AreEqual(2, nodeMemoryStream.ReadBytes(new byte[2], 0, 2));
			Assert.AreEqual(1, nodeMemoryStream.Length);
			Assert.AreEqual(3, nodeMemoryStream.WritePos);
			Assert.AreEqual(2, nodeMemoryStream.ReadPos);
			Assert.AreEqual(1, nodeMemoryStream.ReadBytes(new byte[10], 0, 10));
			Assert.AreEqual(0, nodeMemoryStream.Length);
			Assert.AreEqual(0, nodeMemoryStream.WritePos);
			Assert.AreEqual(0, nodeMemoryStream.ReadPos);
			nodeMemoryStream.Write(new byte[4]);
			Assert.AreEqual(4, nodeMemoryStream.Length);
			Assert.AreEqual(4, nodeMemoryStream.WritePos);
			Assert.AreEqual(0, nodeMemoryStream.ReadPos);
			nodeMemoryStream.Write(new byte[7]);
			Assert.AreEqual(11, nodeMemoryStream.Length);
			Assert.AreEqual(11, nodeMemoryStream.WritePos);
			Assert.AreEqual(0, nodeMemoryStream.ReadPos);
			Assert.AreEqual(1, nodeMemoryStream.ReadBytes(new byte[10], 0, 1));
			Assert.AreEqual(10, nodeMemoryStream.Length);
			Assert.AreEqual(11, nodeMemoryStream.WritePos);
			Assert.AreEqual(1, nodeMemoryStream.ReadPos);
			nodeMemoryStream.Write(new byte[3]);
			Assert.AreEqual(13, nodeMemoryStream.Length);
			Assert.AreEqual(13, nodeMemoryStream.WritePos);
			Assert.AreEqual(0, nodeMemoryStream.ReadPos);
		}
	}
}
