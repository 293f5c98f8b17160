using System.IO;

namespace PriviTro
{
	public static class Jpeg
	{
		/// <summary>
		/// The EXIF orientation (1 to 8) of a JPEG file: 1 is upright, 6 needs turning 90
		/// degrees clockwise, and so on. Returns 0 when the file has no orientation tag.
		/// </summary>
		public static int GetOrientation(string fileName)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				BinaryReader r = new BinaryReader(fs);
				if (ReadUInt16(r, false) != 0xFFD8)
					return 0; // not a JPEG
				// Walk the markers up to the image data, looking for the APP1 "Exif" segment.
				while (fs.Position + 4 <= fs.Length)
				{
					int marker = ReadUInt16(r, false);
					if ((marker & 0xFF00) != 0xFF00 || marker == 0xFFDA)
						return 0;
					int length = ReadUInt16(r, false);
					long next = fs.Position + length - 2;
					if (marker == 0xFFE1 && length >= 8)
					{
						byte[] exif = r.ReadBytes(6);
						if (exif[0] == 'E' && exif[1] == 'x' && exif[2] == 'i' && exif[3] == 'f')
							return GetTiffOrientation(r, fs.Position);
					}
					fs.Position = next;
				}
			}
			return 0;
		}

		static int GetTiffOrientation(BinaryReader r, long tiffStart)
		{
			Stream fs = r.BaseStream;
			int order = ReadUInt16(r, false);
			bool littleEndian;
			if (order == 0x4949) littleEndian = true;      // "II"
			else if (order == 0x4D4D) littleEndian = false; // "MM"
			else return 0;
			if (ReadUInt16(r, littleEndian) != 42)
				return 0;
			long ifd0 = ReadUInt32(r, littleEndian);
			fs.Position = tiffStart + ifd0;
			int count = ReadUInt16(r, littleEndian);
			for (int i = 0; i < count; i++)
			{
				int tag = ReadUInt16(r, littleEndian);
				int type = ReadUInt16(r, littleEndian);
				ReadUInt32(r, littleEndian); // count
				if (tag == 0x0112 && type == 3)
				{
					int v = ReadUInt16(r, littleEndian);
					return (v >= 1 && v <= 8) ? v : 0;
				}
				ReadUInt32(r, littleEndian); // value or offset
			}
			return 0;
		}

		static int ReadUInt16(BinaryReader r, bool littleEndian)
		{
			byte[] b = r.ReadBytes(2);
			if (b.Length < 2) throw new EndOfStreamException();
			return littleEndian ? (b[0] | (b[1] << 8)) : ((b[0] << 8) | b[1]);
		}

		static long ReadUInt32(BinaryReader r, bool littleEndian)
		{
			byte[] b = r.ReadBytes(4);
			if (b.Length < 4) throw new EndOfStreamException();
			if (littleEndian)
				return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
			return (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
		}
	}
}
