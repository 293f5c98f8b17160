using System;
using System.Net.WebSockets;
using NodeNet;
using PriviTro;

namespace PriviTro
{
    /// <summary>
    /// FileLock let multiple clients lock the same file and avoid conflicting changes
    /// </summary>
    public class FileLock
    {
        /// <summary>
        /// Fields for one lock holder: the file being locked and the channel that holds it.
        /// </summary>
        public int GC;
        public string FileName;
        public ApiChannel Channel;
    }
}
