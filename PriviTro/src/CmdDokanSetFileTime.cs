using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.setfiletime: sets the times given (UTC time stamps) of a file or folder.
	/// </summary>
	public class CmdDokanSetFileTime : CmdDokan
	{
		CmdDokanSetFileTimeRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.setfiletime {'FileName':'/DEVICE/share/path', 'CreationTime', 'LastAccessTime', 'LastWriteTime'}\n");
			Write("Response: OK {'Result':{NtStatus}}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanSetFileTimeRequest>(Parameters);
			if (arg == null)
			{
				DenyInvalid();
				return;
			}
			FindLocalFile(arg.FileName, onFound);
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			CmdDokanSetFileTimeResponse res = new CmdDokanSetFileTimeResponse();
			res.Result = status;
			try
			{
				if (status != NtStatus.Success)
				{
				}
				else if (localName == null || !permission.CanWrite)
				{
					res.Result = NtStatus.AccessDenied;
				}
				else if (Directory.Exists(localName))
				{
					if (arg.CreationTime != null) Directory.SetCreationTimeUtc(localName, Node.TimeStampToUtcDateTime(arg.CreationTime));
					if (arg.LastAccessTime != null) Directory.SetLastAccessTimeUtc(localName, Node.TimeStampToUtcDateTime(arg.LastAccessTime));
					if (arg.LastWriteTime != null) Directory.SetLastWriteTimeUtc(localName, Node.TimeStampToUtcDateTime(arg.LastWriteTime));
				}
				else if (File.Exists(localName))
				{
					if (arg.CreationTime != null) File.SetCreationTimeUtc(localName, Node.TimeStampToUtcDateTime(arg.CreationTime));
					if (arg.LastAccessTime != null) File.SetLastAccessTimeUtc(localName, Node.TimeStampToUtcDateTime(arg.LastAccessTime));
					if (arg.LastWriteTime != null) File.SetLastWriteTimeUtc(localName, Node.TimeStampToUtcDateTime(arg.LastWriteTime));
				}
				else
				{
					res.Result = NtStatus.ObjectNameNotFound;
				}
			}
			catch (Exception e)
			{
				Log("dokan.setfiletime " + arg.FileName + ": " + e.Message);
				res.Result = StatusOf(e);
			}
			Reply(res);
		}
	}
}
