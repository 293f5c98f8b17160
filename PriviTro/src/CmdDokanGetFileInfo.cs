using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.getfileinfo: attributes, times and length of a file or folder of the drive.
	/// </summary>
	public class CmdDokanGetFileInfo : CmdDokan
	{
		CmdDokanGetFileInfoRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.getfileinfo {'FileName':'/DEVICE/share/path'}\n");
			Write("Response: OK {'Result':{NtStatus}, 'Attributes', 'CreationTime', 'LastAccessTime', 'LastWriteTime', 'Length'}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanGetFileInfoRequest>(Parameters);
			if (arg == null)
			{
				DenyInvalid();
				return;
			}
			FindLocalFile(arg.FileName, onFound);
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			CmdDokanGetFileInfoResponse res = new CmdDokanGetFileInfoResponse();
			res.Result = status;
			try
			{
				if (status != NtStatus.Success)
				{
				}
				else if (localName == null)
				{
					res.Attributes = (int)FileAttributes.Directory;
				}
				else
				{
					FileSystemInfo fi = new FileInfo(localName);
					if (!fi.Exists)
						fi = new DirectoryInfo(localName);
					if (!fi.Exists)
					{
						res.Result = NtStatus.ObjectNameNotFound;
					}
					else
					{
						res.Attributes = (int)fi.Attributes;
						res.CreationTime = TimeStamp(fi.CreationTimeUtc);
						res.LastAccessTime = TimeStamp(fi.LastAccessTimeUtc);
						res.LastWriteTime = TimeStamp(fi.LastWriteTimeUtc);
						FileInfo file = fi as FileInfo;
						if (file != null)
							res.Length = file.Length;
					}
				}
			}
			catch (Exception e)
			{
				Log("dokan.getfileinfo " + arg.FileName + ": " + e.Message);
				res.Result = StatusOf(e);
			}
			Reply(res);
		}
	}
}
