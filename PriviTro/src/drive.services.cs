/*
 * Declares delegate types, state enums and status constants used by the drive code, plus two
 * imports from dokan1.dll that return the library and driver version numbers.
 */
using System.Runtime.InteropServices;
using NodeNet;

namespace PriviTro
{
	public delegate void CheckPermissionCallback(Share share, FilePermission access);
	public delegate void CloudModule_GetCloudForUser(CloudServer cloud);
	public delegate void CompareFileCallback(string result);
	public delegate void CopierErrorCallback(CopierError e);
	public delegate void DriveCommandOnResult(string result, string data);
	public delegate void FolderSyncCallback(FolderSync sync, string result);

	public enum ChunkyFileChunkState
	{	Reading = 0,
		Writing = 1,
		Ready = 2,
		}

	public enum ChunkyFileOperationType
	{	OpenFile = 0,
		Read = 1,
		ReadChunk = 2,
		WriteChunk = 3,
		CloseFile = 4,
		}

	public enum ChunkyFileState
	{	NotOpen = 0,
		Opening = 1,
		Open = 2,
		PendingClose = 3,
		Closing = 4,
		Closed = 5,
		Error = 6,
		}

	/// <summary>
	/// ExactSpelling makes the marshaller look up exactly these entry names, without trying A or W
	/// suffixed variants.
	/// </summary>
	internal static class DokanNativeMethods
	{	private const string DOKAN_DLL = "dokan1.dll";

		[DllImport(DOKAN_DLL, EntryPoint = "DokanVersion", ExactSpelling = true)]
		public static extern uint DokanVersion();

		[DllImport(DOKAN_DLL, EntryPoint = "DokanDriverVersion", ExactSpelling = true)]
		public static extern uint DokanDriverVersion();
		}

	/// <summary>
	/// These are plain int constants rather than an enum, so statuses are stored and compared as
	/// ints.
	/// </summary>
	public static class DownloadItemStatus
	{	public const int Unknown = 0;
		public const int Downloaded = 1;
		public const int NotDownloaded = 2;
		public const int Downloading = 3;
		public const int Queued = 4;
		public const int Offline = 5;
		}

	public enum DownloadQueueStatus
	{	Empty = 0,
		Copying = 1,
		Paused = 2,
		UserPaused = 3,
		}
	}
