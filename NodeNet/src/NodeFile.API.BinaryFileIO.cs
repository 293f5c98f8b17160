/*
 * Contract for reading signed and unsigned 16-, 32- and 64-bit integers from a BinaryFile given to
 * Init.
 */
namespace NodeNet {
	public interface IBinaryFileIO {
		void Init(BinaryFile f);

		short ReadInt16();
		ushort ReadUInt16();

		int ReadInt32();
		uint ReadUInt32();

		long ReadInt64();
		ulong ReadUInt64();
	}
}
