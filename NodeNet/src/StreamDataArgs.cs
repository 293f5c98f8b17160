/*
 * Carries one data event through a chain of handlers and keeps a count of how many bytes the
 * handlers took. Consume moves the shared buffer forward and adds to that count. The count can
 * also be set directly, for cases where the buffer has already been moved elsewhere.
 */
using System;

namespace NodeNet
{
	/// <summary>
	/// Data coming from Stream/Socket event Data
	/// Handles continued callbacks if more handlers are listening
	/// </summary>
	public class StreamDataArgs : GCallbackArgs
	{
		ByteBuffer buffer = null;
		int consumed = 0;



		public ByteBuffer Buffer
		{ 
			get { return buffer; }
			set
			{
				// A new buffer restarts the count at 0.
				consumed = 0;
				buffer = value;
			}
		}



		public byte[] Data
		{
			get
			{
				if( buffer == null ) return null;
				return buffer.Data;
			}
		}



		public void Reset()
		{
			// Only zeroes the counter; the buffer position is not rewound.
			consumed = 0;
		}



		public int Offset
		{
			get
			{
				if( buffer == null ) return 0;
				return buffer.Offset;
			}
		}



		public int Length
		{
			get
			{
				if( buffer == null ) return 0;
				return buffer.Length;
			}
		}



		public void ConsumeAll()
		{
			if( buffer != null ) Consume( buffer.Length );
		}



		/// <summary>
		/// Requires Buffer to be set.
		/// </summary>
		public void Consume( int nBytes )
		{
			consumed += nBytes;
			buffer.Move( nBytes );
		}



        public int Consumed
		{
			get
			{
				return consumed;
			}
			set
			{
				consumed = value;
			}
		}
	}
}
