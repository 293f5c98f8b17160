namespace PriviTro
{
	/// <summary>Called by HttpGet with progress and with the final result.</summary>
	public delegate void HttpGetDownloadCallback(HttpDownloadEventArg e);
}
