namespace PriviTro
{
	/// <summary>
	/// A readable and writable run of bytes with a current position (MemoryBuffer is one).
	/// </summary>
	public abstract class AbstractBuffer
	{
		protected abstract long GetPosition();
		protected abstract long GetLength();
		/// <summary>A negative offset counts back from the end.</summary>
		protected abstract int Seek(long offset);
		public abstract int Write(byte[] data, int offset, int count);
		public abstract int ReadBytes(byte[] dest, int destOffset, int count);

		public long Length
		{
			get { return GetLength(); }
		}
	}
}
