using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.readfile: bytes of the file open on the channel, or of the file Name when it is set
	/// (a handle that is already cleaned up). The reply is the bytes alone, as one binary payload;
	/// at the end of the file, or on failure, it is a text line instead.
	/// </summary>
	public class CmdDokanReadFile : CmdDokan
	{
		CmdDokanReadFileRequest arg;

		override protected void x_Help()
		{
			Write("Request:  dokan.readfile {'Offset':{long}, 'Length':{int}, 'Name':'/DEVICE/share/path' or null, 'Chunk':{int}}\n");
			Write("Response: the bytes read, or a text line when there are none.\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanReadFileRequest>(Parameters);
			if (arg == null || arg.Offset < 0 || arg.Length < 0)
			{
				DenyInvalid();
				return;
			}
			if (arg.Name != null)
			{
				FindLocalFile(arg.Name, onFound);
				return;
			}
			DokanOpenFile f = DokanModule.GetOpenFile(Channel);
			if (f == null)
			{
				Error("errInvalid", "No file is open on this channel.");
				return;
			}
			Node.OnBackgroundThread(delegate()
			{
				Read(f.Stream);
			});
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			if (status != NtStatus.Success || localName == null)
			{
				ReplyError("errNotFound", "'" + arg.Name + "' does not exist.");
				return;
			}
			FileStream fs;
			try
			{
				fs = new FileStream(localName, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			}
			catch (Exception e)
			{
				ReplyError("errOpenFailed", e.Message);
				return;
			}
			Read(fs);
			fs.Dispose();
		}

		void Read(FileStream fs)
		{
			byte[] data;
			int n = 0;
			try
			{
				// The open file is shared by the handle's requests, which come one at a time.
				lock (fs)
				{
					long left = fs.Length - arg.Offset;
					data = new byte[left <= 0 ? 0 : Math.Min(arg.Length, left)];
					fs.Position = arg.Offset;
					while (n < data.Length)
					{
						int r = fs.Read(data, n, data.Length - n);
						if (r == 0)
							break;
						n += r;
					}
				}
			}
			catch (Exception e)
			{
				ReplyError("errError", e.Message);
				return;
			}
			Node.OnEventThread(delegate()
			{
				if (n == 0)
				{
					Finish("OK");
					return;
				}
				Write(data, 0, n);
				CommandFinished();
			});
		}
	}
}
