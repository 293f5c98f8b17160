using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.movefile: renames or moves a file or folder within this device.
	/// </summary>
	public class CmdDokanMoveFile : CmdDokan
	{
		CmdDokanMoveFileRequest arg;
		string oldLocalName;

		override protected void x_Help()
		{
			Write("Request:  dokan.movefile {'OldFileName':'/DEVICE/share/path', 'NewFileName':'/DEVICE/share/path', 'Replace':true|false, 'IsDirectory':true|false}\n");
			Write("Response: OK {'Result':{NtStatus}}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanMoveFileRequest>(Parameters);
			if (arg == null || arg.NewFileName == null)
			{
				DenyInvalid();
				return;
			}
			FindLocalFile(arg.OldFileName, onFoundOld);
		}

		void onFoundOld(NtStatus status, string localName, SharePermission permission)
		{
			if (status == NtStatus.Success && (localName == null || !permission.CanWrite))
				status = NtStatus.AccessDenied;
			if (status != NtStatus.Success)
			{
				Reply(new CmdDokanMoveFileResponse { Result = status });
				return;
			}
			oldLocalName = localName;
			Node.OnEventThread(delegate()
			{
				MyDrivePath p = new MyDrivePath(arg.NewFileName.Replace('\\', '/'));
				if (p.Device == null || !p.IsLocal())
				{
					Finish("OK", new CmdDokanMoveFileResponse { Result = NtStatus.NotSameDevice });
					return;
				}
				FindLocalFile(arg.NewFileName, onFoundNew);
			});
		}

		void onFoundNew(NtStatus status, string localName, SharePermission permission)
		{
			CmdDokanMoveFileResponse res = new CmdDokanMoveFileResponse();
			res.Result = status;
			try
			{
				bool isFolder = Directory.Exists(oldLocalName);
				if (status != NtStatus.Success)
				{
					if (status == NtStatus.ObjectNameNotFound)
						res.Result = NtStatus.ObjectPathNotFound;
				}
				else if (localName == null || !permission.CanWrite)
				{
					res.Result = NtStatus.AccessDenied;
				}
				else if (!isFolder && !File.Exists(oldLocalName))
				{
					res.Result = NtStatus.ObjectNameNotFound;
				}
				else if (Directory.Exists(localName) && !string.Equals(localName, oldLocalName, StringComparison.OrdinalIgnoreCase))
				{
					res.Result = arg.Replace ? NtStatus.AccessDenied : NtStatus.ObjectNameCollision;
				}
				else if (File.Exists(localName) && !string.Equals(localName, oldLocalName, StringComparison.OrdinalIgnoreCase) && !arg.Replace)
				{
					res.Result = NtStatus.ObjectNameCollision;
				}
				else
				{
					if (isFolder)
					{
						Directory.Move(oldLocalName, localName);
					}
					else
					{
						if (File.Exists(localName) && !string.Equals(localName, oldLocalName, StringComparison.OrdinalIgnoreCase))
							File.Delete(localName);
						File.Move(oldLocalName, localName);
					}
				}
			}
			catch (Exception e)
			{
				Log("dokan.movefile " + arg.OldFileName + " to " + arg.NewFileName + ": " + e.Message);
				res.Result = StatusOf(e);
			}
			Reply(res);
		}
	}
}
