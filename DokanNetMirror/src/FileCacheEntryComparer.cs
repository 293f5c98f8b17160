using System.Collections.Generic;

namespace DokanNetMirror
{
	/// <summary>
	/// Orders entries by UpperName with the same comparison as FileCacheEntry's binary search, so
	/// a sorted Files list stays searchable.
	/// </summary>
	public class FileCacheEntryComparer : IComparer<FileCacheEntry>
	{
		public int Compare(FileCacheEntry x, FileCacheEntry y)
		{
			return string.Compare(x.UpperName, y.UpperName);
		}
	}
}
