/*
 * Reads fixed-width integers from a BinaryFile in the machine's own byte order through
 * BitConverter. Init must run first; it sets the file and an 8-byte scratch buffer that every read
 * fills from index 0.
 */
using System;

namespace NodeNet
{
	public class BinaryFileIO_NativeEndian : IBinaryFileIO
	{
		private BinaryFile f;
		private byte[] b;

		public void Init(BinaryFile f)
		{
            this.f = f;
            b = new byte[8];
        }

        public Int16 ReadInt16()
		{
			// A short read returns the type's MaxValue instead of throwing, and the other readers
			// follow the same rule.
			if (f.Read(b, 2) != 2)
				return Int16.MaxValue;

			return BitConverter.ToInt16(b, 0);
		}

        public UInt16 ReadUInt16()
        {
            if (f.Read(b, 2) != 2)
                return UInt16.MaxValue;

            return BitConverter.ToUInt16(b, 0);
        }

        public Int32 ReadInt32()
		{
			if (f.Read(b, 4) != 4)
				return Int32.MaxValue;

			return BitConverter.ToInt32(b, 0);
		}

        public UInt32 ReadUInt32()
        {
            if (f.Read(b, 4) != 4)
                return UInt32.MaxValue;

            return BitConverter.ToUInt32(b, 0);
        }

        public Int64 ReadInt64()
		{
			if (f.Read(b, 8) != 8)
				return Int64.MaxValue;

			return BitConverter.ToInt64(b, 0);
		}

        public UInt64 ReadUInt64()
        {
            if (f.Read(b, 8) != 8)
                return UInt64.MaxValue;

            return BitConverter.ToUInt64(b, 0);
        }
    }
}
