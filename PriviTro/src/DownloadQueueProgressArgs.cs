using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Sent with a DownloadItem's "progress" event and App's "downloadprogress" event; IsComplete is
	/// set once the item has left the queue.
	/// </summary>
	public class DownloadQueueProgressArgs : GCallbackArgs
	{
		public DownloadItem Item;
		public bool IsComplete;
	}
}
