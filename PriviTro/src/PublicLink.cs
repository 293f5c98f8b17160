namespace PriviTro
{
	/// <summary>
	/// A local file that anyone with the link may read. SourceFile is the path the link shows
	/// (callers prefix it with /user/device); LocalFileName is the file that is served.
	/// </summary>
	public class PublicLink
	{
		public string SourceFile;
		public string LocalFileName;
	}
}
