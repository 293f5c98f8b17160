namespace PriviTro
{
	/// <summary>
	/// Contents of the ".partial.info" file written beside a download's ".partial" file: where the
	/// file comes from and its full size.
	/// </summary>
	public class DownloadPartialInfoFile
	{
		public string From;
		public long FileSize;
	}
}
