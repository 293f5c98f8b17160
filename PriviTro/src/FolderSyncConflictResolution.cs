namespace PriviTro
{
	/// <summary>
	/// What a folder sync does when both folders changed the same file (see FolderSync).
	/// </summary>
	public enum FolderSyncConflictResolution
	{
		AlphaWins,
		PrimeWins,
		MostRecent,
		Rename,
		Ignore,
	}
}
