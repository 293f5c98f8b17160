namespace DokanNetMirror
{
	/// <summary>
	/// Life of a cached entry: New until first fetched, Getting while the first fetch runs, Fresh
	/// after it, Stale once older than FileInfoCache.StaleAge, Refreshing while a stale entry is
	/// fetched again in the background, Invalid when it must be fetched again before use.
	/// </summary>
	public enum CacheStatus
	{
		New,
		Getting,
		Fresh,
		Stale,
		Refreshing,
		Invalid
	}
}
