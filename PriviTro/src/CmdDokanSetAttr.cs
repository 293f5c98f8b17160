using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.setattr: sets the attributes of a file or folder and answers the ones it has then.
	/// </summary>
	public class CmdDokanSetAttr : CmdDokan
	{
		CmdDokanSetAttrRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.setattr {'FileName':'/DEVICE/share/path', 'Attributes':{int}}\n");
			Write("Response: OK {'Result':{NtStatus}, 'Attributes':{int}}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanSetAttrRequest>(Parameters);
			if (arg == null)
			{
				DenyInvalid();
				return;
			}
			FindLocalFile(arg.FileName, onFound);
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			CmdDokanSetAttrResponse res = new CmdDokanSetAttrResponse();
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
				else if (!File.Exists(localName) && !Directory.Exists(localName))
				{
					res.Result = NtStatus.ObjectNameNotFound;
				}
				else
				{
					File.SetAttributes(localName, (FileAttributes)arg.Attributes);
					res.Attributes = (int)File.GetAttributes(localName);
				}
			}
			catch (Exception e)
			{
				Log("dokan.setattr " + arg.FileName + ": " + e.Message);
				res.Result = StatusOf(e);
			}
			Reply(res);
		}
	}
}
