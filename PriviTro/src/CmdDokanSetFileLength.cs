using System;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.setfilelength: cuts or extends the file open on the channel.
	/// </summary>
	public class CmdDokanSetFileLength : CmdDokan
	{
		CmdDokanSetFileLengthRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.setfilelength {'Length':{long}}\n");
			Write("Response: OK {'Result':{NtStatus}}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanSetFileLengthRequest>(Parameters);
			if (arg == null || arg.Length < 0)
			{
				DenyInvalid();
				return;
			}
			DokanOpenFile f = DokanModule.GetOpenFile(Channel);
			Node.OnBackgroundThread(delegate()
			{
				CmdDokanSetFileLengthResponse res = new CmdDokanSetFileLengthResponse();
				if (f == null)
				{
					res.Result = NtStatus.InvalidHandle;
				}
				else if (!f.CanWrite)
				{
					res.Result = NtStatus.AccessDenied;
				}
				else
				{
					try
					{
						lock (f.Stream)
						{
							f.Stream.SetLength(arg.Length);
						}
						res.Result = NtStatus.Success;
					}
					catch (Exception e)
					{
						Log("dokan.setfilelength " + f.LocalName + ": " + e.Message);
						res.Result = StatusOf(e);
					}
				}
				Reply(res);
			});
		}
	}
}
