// Part of the Dokan driver stand-in (see Program.cs): the calls the driver makes for each verb.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

namespace DokanHost
{
    /// <summary>
    /// Calls IDokanOperations as the Dokan driver does for what a program asks of the drive: each
    /// verb opens a handle with CreateFile, works on it (FindFiles, GetFileInformation, ReadFile,
    /// WriteFile, MoveFile, DeleteFile, DeleteDirectory), then ends it with Cleanup and CloseFile,
    /// with one HostFileInfo for the handle's life. The calls run on a worker thread, as the
    /// driver's are, never on the event thread.
    /// </summary>
    class Driver
    {
        const FileAccess ReadAccess = FileAccess.ReadData | FileAccess.ReadAttributes | FileAccess.ReadExtendedAttributes | FileAccess.ReadPermissions | FileAccess.Synchronize;
        const FileAccess WriteAccess = FileAccess.WriteData | FileAccess.AppendData | FileAccess.WriteAttributes | FileAccess.WriteExtendedAttributes | FileAccess.ReadPermissions | FileAccess.Synchronize;
        const FileAccess ListAccess = FileAccess.ReadData | FileAccess.Synchronize;
        const FileAccess DeleteAccess = FileAccess.Delete | FileAccess.ReadAttributes | FileAccess.Synchronize;
        const FileShare AllShare = FileShare.ReadWrite | FileShare.Delete;
        /// <summary>
        /// The size of the reads and writes a program makes.
        /// </summary>
        const int IoSize = 65536;
        const string MountPoint = "p:\\";

        readonly IDokanOperations ops;

        public Driver(IDokanOperations ops)
        {
            this.ops = ops;
        }

        public void Mount()
        {
            OnWorker(delegate () { ops.Mounted(MountPoint, new HostFileInfo()); });
        }

        public void Unmount()
        {
            OnWorker(delegate () { ops.Unmounted(new HostFileInfo()); });
        }

        /// <summary>
        /// Runs one verb line and prints its lines and its result; true on success.
        /// </summary>
        public bool Run(string line)
        {
            string[] w = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine("> " + line.Trim());
            NtStatus result = NtStatus.InvalidParameter;
            bool done = OnWorker(delegate ()
            {
                string verb = w[0].ToLower();
                if (verb == "list" && w.Length == 2)
                    result = List(w[1]);
                else if (verb == "read" && (w.Length == 2 || w.Length == 3))
                    result = Read(w[1], w.Length == 3 ? w[2] : null);
                else if (verb == "write" && w.Length == 3)
                    result = Write(w[1], w[2]);
                else if (verb == "mkdir" && w.Length == 2)
                    result = MakeFolder(w[1]);
                else if (verb == "rmdir" && w.Length == 2)
                    result = Delete(w[1], true);
                else if (verb == "delete" && w.Length == 2)
                    result = Delete(w[1], false);
                else if (verb == "rename" && w.Length == 3)
                    result = Rename(w[1], w[2]);
                else
                    Console.WriteLine("usage: list|read|write|mkdir|rmdir|rename|delete PATH [LOCALFILE|NEWPATH]");
            });
            if (!done)
            {
                Console.WriteLine("ERR timeout");
                return false;
            }
            Console.WriteLine(result == NtStatus.Success ? "OK" : "ERR " + result);
            Console.Out.Flush();
            return result == NtStatus.Success;
        }

        /// <summary>
        /// Runs the calls on a worker thread; false if they did not end within a minute.
        /// </summary>
        static bool OnWorker(ThreadStart calls)
        {
            Exception error = null;
            Thread t = new Thread(delegate ()
            {
                try
                {
                    calls();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            t.IsBackground = true;
            t.Start();
            if (!t.Join(60000))
                return false;
            if (error != null)
                Console.WriteLine(error.ToString());
            return true;
        }

        /// <summary>
        /// Opens a handle as the driver does for a program's open; the handle is ended by Close.
        /// </summary>
        NtStatus Open(string path, FileAccess access, FileMode mode, bool isDirectory, out HostFileInfo info)
        {
            info = new HostFileInfo();
            info.IsDirectory = isDirectory;
            FileAttributes attributes = mode == FileMode.Open ? 0 : FileAttributes.Normal;
            return ops.CreateFile(path, access, AllShare, mode, FileOptions.None, attributes, info);
        }

        void Close(string path, HostFileInfo info)
        {
            ops.Cleanup(path, info);
            ops.CloseFile(path, info);
        }

        /// <summary>
        /// A folder listing: "  D name" for a folder, "  F name length" for a file.
        /// </summary>
        NtStatus List(string path)
        {
            HostFileInfo info;
            NtStatus r = Open(path, ListAccess, FileMode.Open, true, out info);
            if (r != NtStatus.Success)
                return r;
            IList<FileInformation> files;
            r = ops.FindFilesWithPattern(path, "*", out files, info);
            if (r == NtStatus.NotImplemented)
                r = ops.FindFiles(path, out files, info);
            if (r == NtStatus.Success)
            {
                foreach (FileInformation f in files)
                {
                    if ((f.Attributes & FileAttributes.Directory) != 0)
                        Console.WriteLine("  D " + f.FileName);
                    else
                        Console.WriteLine("  F " + f.FileName + " " + f.Length);
                }
            }
            Close(path, info);
            return r;
        }

        /// <summary>
        /// Reads the whole file in the pieces a program asks for, prints its length and MD5 and
        /// saves it to localFile when one is given.
        /// </summary>
        NtStatus Read(string path, string localFile)
        {
            HostFileInfo info;
            NtStatus r = Open(path, ReadAccess, FileMode.Open, false, out info);
            if (r != NtStatus.Success)
                return r;
            FileInformation fi;
            r = ops.GetFileInformation(path, out fi, info);
            MemoryStream data = new MemoryStream();
            byte[] buffer = new byte[IoSize];
            while (r == NtStatus.Success && data.Length < fi.Length)
            {
                int n;
                r = ops.ReadFile(path, buffer, out n, data.Length, info);
                if (n == 0)
                    break;
                data.Write(buffer, 0, n);
            }
            Close(path, info);
            if (r != NtStatus.Success)
                return r;
            byte[] bytes = data.ToArray();
            Console.WriteLine("  " + bytes.Length + " bytes, md5 " + BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", "").ToLower());
            if (localFile != null)
                File.WriteAllBytes(localFile, bytes);
            return bytes.Length == fi.Length ? NtStatus.Success : NtStatus.EndOfFile;
        }

        /// <summary>
        /// Writes localFile's bytes to a new file of the drive, in the pieces a program writes.
        /// </summary>
        NtStatus Write(string path, string localFile)
        {
            byte[] bytes = File.ReadAllBytes(localFile);
            HostFileInfo info;
            NtStatus r = Open(path, WriteAccess, FileMode.CreateNew, false, out info);
            if (r != NtStatus.Success)
                return r;
            for (int offset = 0; r == NtStatus.Success && offset < bytes.Length; offset += IoSize)
            {
                byte[] piece = new byte[Math.Min(IoSize, bytes.Length - offset)];
                Array.Copy(bytes, offset, piece, 0, piece.Length);
                int n;
                r = ops.WriteFile(path, piece, out n, offset, info);
                if (r == NtStatus.Success && n != piece.Length)
                    r = NtStatus.DiskFull;
            }
            Close(path, info);
            return r;
        }

        NtStatus MakeFolder(string path)
        {
            HostFileInfo info;
            NtStatus r = Open(path, ListAccess, FileMode.CreateNew, true, out info);
            if (r != NtStatus.Success)
                return r;
            Close(path, info);
            return r;
        }

        /// <summary>
        /// A delete as the driver makes it: open for delete, ask (DeleteFile or DeleteDirectory),
        /// and the handle's cleanup deletes.
        /// </summary>
        NtStatus Delete(string path, bool isFolder)
        {
            HostFileInfo info;
            NtStatus r = Open(path, DeleteAccess, FileMode.Open, isFolder, out info);
            if (r != NtStatus.Success)
                return r;
            r = isFolder ? ops.DeleteDirectory(path, info) : ops.DeleteFile(path, info);
            info.DeletePending = r == NtStatus.Success;
            Close(path, info);
            return r;
        }

        /// <summary>
        /// A rename: the handle opened on the old name goes by the new one afterwards.
        /// </summary>
        NtStatus Rename(string path, string newPath)
        {
            HostFileInfo info;
            NtStatus r = Open(path, DeleteAccess, FileMode.Open, false, out info);
            if (r != NtStatus.Success)
                return r;
            r = ops.MoveFile(path, newPath, false, info);
            Close(r == NtStatus.Success ? newPath : path, info);
            return r;
        }
    }
}
