using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Base of the dokan.* commands (DokanModule). Finds the local file of a drive name with the
	/// caller's share permission, the way put and delete do, and sends replies from the event
	/// thread, since the file work runs on background threads.
	/// </summary>
	public abstract class CmdDokan : MyDriveCmd
	{
		/// <summary>
		/// status is Success, ObjectNameNotFound (no such share, not this device, or no read
		/// access) or InvalidParameter. localName is null for a folder above the shares (the drive
		/// root, a user, this device), which counts as a folder that exists.
		/// </summary>
		protected delegate void LocalFileCallback(NtStatus status, string localName, SharePermission permission);

		/// <summary>
		/// Resolves a drive name, "\DEVICE\share\path" or "/DEVICE/share/path", and calls cb on a
		/// background thread.
		/// </summary>
		protected void FindLocalFile(string fileName, LocalFileCallback cb)
		{
			if (fileName == null)
			{
				Node.OnBackgroundThread(delegate() { cb(NtStatus.InvalidParameter, null, null); });
				return;
			}
			string name = fileName.Replace('\\', '/');
			MyDrivePath p = new MyDrivePath(name);
			if (p.Device == null)
			{
				Node.OnBackgroundThread(delegate() { cb(NtStatus.Success, null, new SharePermission(null, FilePermission.ReadOnly)); });
				return;
			}
			if (!p.IsLocal())
			{
				Node.OnBackgroundThread(delegate() { cb(NtStatus.ObjectNameNotFound, null, null); });
				return;
			}
			Account account = LocalAccount;
			ShareModule.CheckPermission(Channel, new MyDrivePath(name)).ThenOnBackground(delegate(Promise pr)
			{
				SharePermission sp = (SharePermission)pr.Result;
				if (!sp.CanRead)
				{
					cb(NtStatus.ObjectNameNotFound, null, sp);
					return null;
				}
				if (p.Share == null)
				{
					cb(NtStatus.Success, null, sp);
					return null;
				}
				// A share's own folder is not changed through the drive (deleted, renamed).
				if (p.PathAndFile == null && sp.CanWrite)
					sp = new SharePermission(sp.Share, FilePermission.ReadOnly);
				string localName = p.GetLocalName(account);
				if (localName == null)
					cb(NtStatus.ObjectNameNotFound, null, sp);
				else
					cb(NtStatus.Success, localName, sp);
				return null;
			});
		}

		/// <summary>
		/// Replies "OK {json}" from the event thread.
		/// </summary>
		protected void Reply(object response)
		{
			Node.OnEventThread(delegate()
			{
				Finish("OK", response);
			});
		}

		/// <summary>
		/// Replies with an error line from the event thread.
		/// </summary>
		protected void ReplyError(string code, string message)
		{
			Node.OnEventThread(delegate()
			{
				Error(code, message);
			});
		}

		/// <summary>
		/// The status a failed file operation gives the drive.
		/// </summary>
		protected static NtStatus StatusOf(Exception e)
		{
			if (e is FileNotFoundException)
				return NtStatus.ObjectNameNotFound;
			if (e is DirectoryNotFoundException)
				return NtStatus.ObjectPathNotFound;
			if (e is UnauthorizedAccessException)
				return NtStatus.AccessDenied;
			// 32 and 33 are Windows' sharing and lock violations.
			if (e is IOException && ((e.HResult & 0xFFFF) == 32 || (e.HResult & 0xFFFF) == 33))
				return NtStatus.SharingViolation;
			return NtStatus.InternalError;
		}

		/// <summary>
		/// Times as the drive's replies carry them: UTC time stamps.
		/// </summary>
		protected static string TimeStamp(DateTime utc)
		{
			return Node.GetTimeStamp(utc);
		}
	}
}
