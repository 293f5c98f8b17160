namespace DokanNetMirror
{
	/// <summary>
	/// The values of FileCacheEntry.Type under a second name; the same numbers as
	/// BaseCacheEntry.EntryType (0 = unknown).
	/// </summary>
	public static class FileCacheEntryType
	{
		public const int Directory = 1;
		public const int File = 2;
	}
}
