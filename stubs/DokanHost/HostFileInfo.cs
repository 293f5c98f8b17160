// Part of the Dokan driver stand-in (see Program.cs): the driver's per-handle record.
using System.Diagnostics;
using System.Security.Principal;
using DokanNet;

namespace DokanHost
{
    /// <summary>
    /// What the driver keeps for one open handle and passes to every call on it: the context the
    /// file system sets in CreateFile, whether the handle is a folder, and the delete that
    /// DeleteFile or DeleteDirectory allowed. The caller is this process.
    /// </summary>
    class HostFileInfo : IDokanFileInfo
    {
        static readonly int processId = Process.GetCurrentProcess().Id;

        public object Context { get; set; }
        public bool DeletePending { get; set; }
        public bool IsDirectory { get; set; }
        public bool NoCache { get { return false; } }
        public bool PagingIo { get { return false; } }
        public int ProcessId { get { return processId; } }
        public bool SynchronousIo { get { return true; } }
        public bool WriteToEndOfFile { get { return false; } }

        public WindowsIdentity GetRequestor()
        {
            return null;
        }

        public bool TryResetTimeout(int milliseconds)
        {
            return true;
        }
    }
}
