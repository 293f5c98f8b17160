using System.IO;

namespace PriviTro
{
	/// <summary>
	/// A file a drive handle has open on a channel, and whether the caller may write it.
	/// </summary>
	public class DokanOpenFile
	{
		public string LocalName;
		public FileStream Stream;
		public bool CanWrite;
	}
}
