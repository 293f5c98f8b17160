using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.deldir: whether a folder may be deleted (it must be empty). As in Dokan, the delete
	/// itself comes with the handle's cleanup (dokan.cleanup, op deletefolder).
	/// </summary>
	public class CmdDokanDelDir : CmdDokan
	{
		CmdDokanDelDirRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.deldir {'FileName':'/DEVICE/share/path'}\n");
			Write("Response: OK {'Result':{NtStatus}}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanDelDirRequest>(Parameters);
			if (arg == null)
			{
				DenyInvalid();
				return;
			}
			FindLocalFile(arg.FileName, onFound);
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			CmdDokanDelDirResponse res = new CmdDokanDelDirResponse();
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
				else if (File.Exists(localName))
				{
					res.Result = NtStatus.NotADirectory;
				}
				else if (!Directory.Exists(localName))
				{
					res.Result = NtStatus.ObjectNameNotFound;
				}
				else if (Directory.GetFileSystemEntries(localName).Length != 0)
				{
					res.Result = NtStatus.DirectoryNotEmpty;
				}
			}
			catch (Exception e)
			{
				res.Result = StatusOf(e);
			}
			Reply(res);
		}
	}
}
