using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.cleanup: a drive handle is done. Op "closefile" closes the file open on the channel;
	/// "deletefile" and "deletefolder" close it and delete FileName, as the handle asked.
	/// </summary>
	public class CmdDokanCleanup : CmdDokan
	{
		CmdDokanCleanupRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.cleanup {'Op':'closefile'|'deletefile'|'deletefolder', 'FileName':'/DEVICE/share/path'}\n");
			Write("Response: OK, or an error line.\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanCleanupRequest>(Parameters);
			if (arg == null)
			{
				DenyInvalid();
				return;
			}
			DokanModule.CloseOpenFile(Channel);
			if (arg.Op == "closefile")
			{
				Finish("OK");
				return;
			}
			if (arg.Op != "deletefile" && arg.Op != "deletefolder")
			{
				DenyInvalid();
				return;
			}
			FindLocalFile(arg.FileName, onFound);
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			if (status != NtStatus.Success)
			{
				ReplyError("errNotFound", "'" + arg.FileName + "' does not exist.");
				return;
			}
			if (localName == null || !permission.CanWrite)
			{
				ReplyError("errNotAllowed", "You can't delete '" + arg.FileName + "'.");
				return;
			}
			try
			{
				if (arg.Op == "deletefolder")
					Directory.Delete(localName);
				else
					File.Delete(localName);
			}
			catch (Exception e)
			{
				ReplyError("errError", e.Message);
				return;
			}
			Node.OnEventThread(delegate()
			{
				Finish("OK");
			});
		}
	}
}
