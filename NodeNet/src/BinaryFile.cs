using System;
using System.IO;
using System.Text;

namespace NodeNet
{
    /// <summary>
    /// A file read and written synchronously, meant for background threads. Open handles are
    /// counted by a shared quota: take one with Request before opening, give it back with Release.
    /// Open and create calls answer a NodeError instead of throwing.
    /// </summary>
    public class BinaryFile
    {
        static ResourceRequestList handles = new ResourceRequestList() { Max = 64 };
        FileStream stream;

        static public Promise Request(int count)
        {
            return handles.Request(count);
        }

        static public void Release(int count)
        {
            handles.Release(count);
        }

        NodeError Open(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            try
            {
                stream = new FileStream(fileName, mode, access, share);
                return NodeError.None;
            }
            catch (FileNotFoundException)
            {
                return NodeError.NotFound;
            }
            catch (DirectoryNotFoundException)
            {
                return NodeError.NotFound;
            }
            catch (IOException) when (mode == FileMode.CreateNew && File.Exists(fileName))
            {
                return NodeError.FileAlreadyExists;
            }
            catch (UnauthorizedAccessException)
            {
                return NodeError.Denied;
            }
            catch (Exception)
            {
                return NodeError.Error;
            }
        }

        public NodeError OpenForRead(string fileName, FileShare share)
        {
            return Open(fileName, FileMode.Open, FileAccess.Read, share);
        }

        public NodeError Create(string fileName, bool overwrite, FileShare share)
        {
            return Open(fileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.ReadWrite, share);
        }

        public NodeError OpenForUpdate(string fileName, bool create, FileShare share)
        {
            return Open(fileName, create ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.ReadWrite, share);
        }

        public NodeError OpenForAppend(string fileName, bool create, FileShare share)
        {
            NodeError err = OpenForUpdate(fileName, create, share);
            if (err == NodeError.None)
                stream.Seek(0, SeekOrigin.End);
            return err;
        }

        public long Size
        {
            get { return stream.Length; }
        }

        public long Position
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }

        public void SeekFromStart(long offset)
        {
            stream.Seek(offset, SeekOrigin.Begin);
        }

        /// <summary>
        /// Reads up to count bytes; the array is shorter at the end of the file.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            byte[] b = new byte[count];
            int n = Read(b, count);
            if (n != count)
                Array.Resize(ref b, n);
            return b;
        }

        /// <summary>
        /// Fills buffer from its start with up to count bytes and answers how many were read.
        /// </summary>
        public int Read(byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = stream.Read(buffer, total, count - total);
                if (n <= 0)
                    break;
                total += n;
            }
            return total;
        }

        public void Write(byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        public void WriteString(string s)
        {
            Write(Encoding.UTF8.GetBytes(s));
        }

        public void Close()
        {
            if (stream == null)
                return;
            stream.Dispose();
            stream = null;
        }
    }
}
