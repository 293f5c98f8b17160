using System;

namespace DokanNetMirror
{
	/// <summary>
	/// The FILETIME conversion that DokanNet keeps internal in its own DokanOperationProxy. The
	/// cache keeps creation times as FILETIME (FileCacheEntry.CreationTime); DokanNet's
	/// FileInformation takes them as DateTime?.
	/// </summary>
	public static class DokanOperationProxy
	{
		/// <summary>
		/// 0 for null or a time before 1601, as DokanNet converts.
		/// </summary>
		public static long ToFileTime(DateTime? dateTime)
		{
			return dateTime.HasValue && (dateTime.Value >= DateTime.FromFileTime(0))
				? dateTime.Value.ToFileTime()
				: 0;
		}

		/// <summary>
		/// Back to a time for FileInformation; 0 (never set) gives null, which DokanNet sends as 0.
		/// </summary>
		public static DateTime? FromFileTime(long fileTime)
		{
			if (fileTime == 0)
				return null;
			return DateTime.FromFileTime(fileTime);
		}
	}
}
