using System;
using System.IO;
using DokanNet;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.writefile: the Length bytes that follow the command (binary, with no EOF) are written
	/// at Offset of the file open on the channel.
	/// </summary>
	public class CmdDokanWriteFile : CmdDokan
	{
		CmdDokanWriteFileRequest arg;
		DokanOpenFile file;
		byte[] data;
		int received;

		override protected void x_Help()
		{
			Write("Request:  dokan.writefile {'Offset':{long}, 'Length':{int}}, then Length bytes\n");
			Write("Response: OK {'Result':{NtStatus}}\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanWriteFileRequest>(Parameters);
			if (arg == null || arg.Offset < 0 || arg.Length < 0)
			{
				DenyInvalid();
				return;
			}
			file = DokanModule.GetOpenFile(Channel);
			data = new byte[arg.Length];
			received = 0;
			if (arg.Length == 0)
			{
				WriteData();
				return;
			}
			// The data comes straight after the command, so the channel takes it as it arrives.
			Channel.SetPacketMode();
			Channel.OnInput(onInput);
		}

		void onInput(ConnectionInputArgs e)
		{
			if (e.IsClosed)
				return;
			if (e.IsBinary || e.IsText)
			{
				int n = Math.Min(e.Length, data.Length - received);
				Array.Copy(e.Data, e.Offset, data, received, n);
				received += n;
				e.ConsumeAll();
				if (received == data.Length)
				{
					Channel.OnInput(null);
					Channel.SetBufferedMode();
					Node.OnBackgroundThread(WriteData);
				}
			}
		}

		void WriteData()
		{
			CmdDokanWriteFileResponse res = new CmdDokanWriteFileResponse();
			if (file == null)
			{
				res.Result = NtStatus.InvalidHandle;
			}
			else if (!file.CanWrite)
			{
				res.Result = NtStatus.AccessDenied;
			}
			else
			{
				try
				{
					lock (file.Stream)
					{
						file.Stream.Position = arg.Offset;
						file.Stream.Write(data, 0, data.Length);
						file.Stream.Flush();
					}
					res.Result = NtStatus.Success;
				}
				catch (Exception e)
				{
					Log("dokan.writefile " + file.LocalName + ": " + e.Message);
					res.Result = StatusOf(e);
				}
			}
			Reply(res);
		}
	}
}
