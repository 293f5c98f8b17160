namespace PriviTro
{
	/// <summary>
	/// State of one download. The values are the player's item status numbers (LocalMediaPlayer
	/// Status*, DownloadItemStatus), since the player copies DownloadItem.Status into its items.
	/// </summary>
	public enum DownloadSessionState
	{
		DONE = 1,
		ABORTED = 2,
		RUNNING = 3,
		QUEUED = 4,
	}
}
