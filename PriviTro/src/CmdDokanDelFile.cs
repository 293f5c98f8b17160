using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.delfile: whether a file may be deleted. As in Dokan, the delete itself comes with
	/// the handle's cleanup (dokan.cleanup, op deletefile).
	/// </summary>
	public class CmdDokanDelFile : CmdDokan
	{
		CmdDokanDelFileRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.delfile {'FileName':'/DEVICE/share/path'}\n");
			Write("Response: OK {'Result':{NtStatus}}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanDelFileRequest>(Parameters);
			if (arg == null)
			{
				DenyInvalid();
				return;
			}
			FindLocalFile(arg.FileName, onFound);
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			CmdDokanDelFileResponse res = new CmdDokanDelFileResponse();
			res.Result = status;
			if (status != NtStatus.Success)
			{
			}
			else if (localName == null || !permission.CanWrite || Directory.Exists(localName))
			{
				res.Result = NtStatus.AccessDenied;
			}
			else if (!File.Exists(localName))
			{
				res.Result = NtStatus.ObjectNameNotFound;
			}
			else if ((File.GetAttributes(localName) & FileAttributes.ReadOnly) != 0)
			{
				res.Result = NtStatus.CannotDelete;
			}
			Reply(res);
		}
	}
}
