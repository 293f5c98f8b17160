using System;
using System.IO;
using DokanNet;
using DokanNetMirror;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// dokan.createfile: opens or creates a file or folder for a drive handle, as Windows'
	/// CreateFile does with the handle's mode. A file stays open on the channel for the handle's
	/// later reads and writes. Opening an existing file with Create or OpenOrCreate answers
	/// ObjectNameCollision with FileOpened set, as Dokan expects.
	/// </summary>
	public class CmdDokanCreateFile : CmdDokan
	{
		CmdDokanCreateFileRequest arg;
		ApiChannel ch;

		override protected void x_Help()
		{
			Write("Opens or creates a file or folder of the drive on this channel.\n");
			Write("\n");
			Write("Request:\n");
			Write("  dokan.createfile {'FileName':'/DEVICE/share/path', 'Access':{int}, 'Share':{int}, 'Mode':{int},\n");
			Write("    'Options':{int}, 'Attributes':{int}, 'IsDirectory':true|false, 'Offset':{long}, 'Length':{int}}\n");
			Write("\n");
			Write("Response:\n");
			Write("  OK {'Result':{NtStatus}, 'FileOpened', 'IsDirectory', 'Attributes', 'CreationTime', 'LastAccessTime',\n");
			Write("    'LastWriteTime', 'Length', 'BytesRead'}\n");
			Write("then, if BytesRead is not 0, that many bytes of the file from Offset.\n");
		}

		override protected void x_Run()
		{
			arg = Json.TryParse<CmdDokanCreateFileRequest>(Parameters);
			if (arg == null)
			{
				DenyInvalid();
				return;
			}
			// A new open on the channel ends the one before it.
			ch = Channel;
			DokanModule.CloseOpenFile(ch);
			FindLocalFile(arg.FileName, onFound);
		}

		void onFound(NtStatus status, string localName, SharePermission permission)
		{
			CmdDokanCreateFileResponse res = new CmdDokanCreateFileResponse();
			byte[] data = null;
			try
			{
				res.Result = status;
				if (status == NtStatus.Success)
					res.Result = Open(localName, permission, res, out data);
			}
			catch (Exception e)
			{
				Log("dokan.createfile " + arg.FileName + ": " + e.Message);
				res.Result = StatusOf(e);
			}
			Node.OnEventThread(delegate()
			{
				if (data == null || data.Length == 0)
				{
					Finish("OK", res);
					return;
				}
				Write("OK " + Json.Stringify(res));
				EOF();
				Write(data, 0, data.Length);
				CommandFinished();
			});
		}

		NtStatus Open(string localName, SharePermission permission, CmdDokanCreateFileResponse res, out byte[] data)
		{
			data = null;
			FileMode mode = (FileMode)arg.Mode;
			DokanNet.FileAccess access = (DokanNet.FileAccess)arg.Access;
			bool deleteOnClose = ((FileOptions)arg.Options & FileOptions.DeleteOnClose) != 0;
			bool changes = (access & Mirror.DataWriteAccess) != 0 || deleteOnClose;

			// Above the shares there are only folders, and nothing can be made there.
			if (localName == null)
			{
				res.IsDirectory = true;
				res.Attributes = (int)FileAttributes.Directory;
				if (mode == FileMode.CreateNew)
					return NtStatus.ObjectNameCollision;
				if (changes || mode == FileMode.Create || mode == FileMode.Truncate)
					return NtStatus.AccessDenied;
				res.FileOpened = true;
				return NtStatus.Success;
			}

			bool isFolder = Directory.Exists(localName);
			bool isFile = !isFolder && File.Exists(localName);
			bool exists = isFolder || isFile;
			bool creates = mode == FileMode.CreateNew || mode == FileMode.Create || mode == FileMode.Truncate
				|| (!exists && (mode == FileMode.OpenOrCreate || mode == FileMode.Append));
			if ((changes || creates) && !permission.CanWrite)
				return NtStatus.AccessDenied;

			if (mode == FileMode.CreateNew && exists)
				return NtStatus.ObjectNameCollision;
			if (!exists && (mode == FileMode.Open || mode == FileMode.Truncate))
				return NtStatus.ObjectNameNotFound;
			if (!exists && !Directory.Exists(Path.GetDirectoryName(localName)))
				return NtStatus.ObjectPathNotFound;

			if (isFile && arg.IsDirectory)
				return NtStatus.NotADirectory;

			NtStatus result = NtStatus.Success;
			if (exists && (mode == FileMode.Create || mode == FileMode.OpenOrCreate))
				result = NtStatus.ObjectNameCollision;

			if (isFolder || (!exists && arg.IsDirectory))
			{
				if (isFolder && (mode == FileMode.Create || mode == FileMode.Truncate))
					return NtStatus.AccessDenied;
				if (!exists)
					Directory.CreateDirectory(localName);
				DirectoryInfo di = new DirectoryInfo(localName);
				// An open folder keeps the handle's channel like an open file; the drive takes
				// ObjectNameCollision without FileOpened as a failure.
				res.FileOpened = true;
				res.IsDirectory = true;
				res.Attributes = (int)di.Attributes;
				res.CreationTime = TimeStamp(di.CreationTimeUtc);
				res.LastAccessTime = TimeStamp(di.LastAccessTimeUtc);
				res.LastWriteTime = TimeStamp(di.LastWriteTimeUtc);
				return result;
			}

			bool writes = (access & (DokanNet.FileAccess.WriteData | DokanNet.FileAccess.AppendData | DokanNet.FileAccess.GenericWrite)) != 0;
			FileMode openMode = mode == FileMode.Append ? FileMode.OpenOrCreate : mode;
			// Other handles of the drive, and renames and deletes while the file is open, go on
			// alongside this one.
			FileStream fs = new FileStream(localName, openMode,
				writes || creates ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete);
			if (!exists && arg.Attributes != 0)
				File.SetAttributes(localName, (FileAttributes)arg.Attributes);

			DokanOpenFile f = new DokanOpenFile();
			f.LocalName = localName;
			f.Stream = fs;
			f.CanWrite = permission.CanWrite;
			DokanModule.SetOpenFile(ch, f);
			res.FileOpened = true;

			FileInfo fi = new FileInfo(localName);
			res.Attributes = (int)fi.Attributes;
			res.CreationTime = TimeStamp(fi.CreationTimeUtc);
			res.LastAccessTime = TimeStamp(fi.LastAccessTimeUtc);
			res.LastWriteTime = TimeStamp(fi.LastWriteTimeUtc);
			res.Length = fs.Length;

			// The open may also bring the first block of the file.
			if (arg.Length > 0 && arg.Offset < fs.Length)
			{
				data = new byte[Math.Min(arg.Length, fs.Length - arg.Offset)];
				fs.Position = arg.Offset;
				int n = 0;
				while (n < data.Length)
				{
					int r = fs.Read(data, n, data.Length - n);
					if (r == 0)
						break;
					n += r;
				}
				if (n < data.Length)
					Array.Resize(ref data, n);
				res.BytesRead = n;
			}
			return result;
		}
	}
}
