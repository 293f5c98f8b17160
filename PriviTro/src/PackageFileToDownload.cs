/*
 * Holds one download entry's hash, file name, size and result.
 */
using System.Security;
using NodeNet;

namespace PriviTro
{
	class PackageFileToDownload
	{
		public string Hash;
		public string FileName;
		public int Size;
		public string Result;
	}
}
