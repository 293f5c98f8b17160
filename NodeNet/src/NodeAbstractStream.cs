/*
 * Provides a byte stream base whose subclasses supply the storage through Write, PeekBytes, Move
 * and GetAvailable. The base builds single-byte, 32-bit integer, text and whole-array writes, and
 * consuming reads, on top of those four. Every read is a peek followed by a move, so a subclass
 * only has to copy bytes and then advance. Integer byte order follows the LittleEndian setting,
 * which starts as the host's order.
 */
using System;

namespace NodeNet
{
	public abstract class NodeAbstractStream
	{
		private bool _LittleEndian;
		private bool storeBackwards;

		public NodeAbstractStream()
		{
			this.LittleEndian = BitConverter.IsLittleEndian;
		}

		public bool LittleEndian
		{
			get
			{
				return this._LittleEndian;
			}
			set
			{
				this._LittleEndian = value;
				// Recomputes the reversal flag on every set. For example, setting false on a
				// little-endian host makes WriteInt32(1) emit 00 00 00 01.
				if (this._LittleEndian == BitConverter.IsLittleEndian)
				{
					this.storeBackwards = false;
				}
				else
				{
					this.storeBackwards = true;
				}
			}
		}

		public int Length
		{
			get
			{
				return this.GetAvailable();
			}
		}

		public int Available
		{
			get
			{
				return this.GetAvailable();
			}
		}

		public void WriteByte(byte b)
		{
			byte[] data = new byte[1];
			data[0] = b;
			this.Write(data, 0, 1);
		}

		public void WriteInt32(int value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			if (this.storeBackwards)
			{
				Array.Reverse(bytes);
			}
			this.Write(bytes, 0, 4);
		}

		public void WriteAscii(string value)
		{
			this.Write(System.Text.Encoding.ASCII.GetBytes(value));
		}

		public void WriteUtf8(string value)
		{
			this.Write(System.Text.Encoding.UTF8.GetBytes(value));
		}

		public int Write(byte[] data)
		{
			return this.Write(data, 0, data.Length);
		}

		public int Write(byte[] data, int length)
		{
			return this.Write(data, 0, length);
		}

		public byte[] ReadBytes(int count)
		{
			// Clamps to what is buffered, so the returned array can be shorter than requested, and
			// it is empty when nothing is available.
			if (count > this.GetAvailable())
			{
				count = this.GetAvailable();
			}
			byte[] dest = new byte[count];
			this.ReadBytes(dest, 0, count);
			return dest;
		}

		public int ReadBytes(byte[] dest)
		{
			return this.ReadBytes(dest, 0, dest.Length);
		}

		public int ReadBytes(byte[] dest, int destOffset, int count)
		{
			// Move advances only by the number of bytes actually copied, which may be less than
			// count.
			int num = this.PeekBytes(dest, destOffset, count);
			this.Move(num);
			return num;
		}
		public abstract void Release();

		protected abstract int GetAvailable();

		public abstract int Write(byte[] data, int offset, int count );
		public abstract int PeekBytes(byte[] dest, int destOffset, int count);
		public abstract void Move(int count);
	}
}
