/*
 * Describes one file extension: its MIME type and whether content of that type may be compressed.
 */
namespace NodeNet
{

	public class MimeInfo
	{
		public string Extension;
		public string MimeType;
		public bool CanCompress;
	}

}
