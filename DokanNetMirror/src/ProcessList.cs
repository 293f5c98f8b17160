/*
 * Plain data holders with public fields: a chunk request's index and positions, share options with
 * a path and access string, and a process's id and name.
 */
using DokanNet;
using PriviTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodeNet;
using System.Windows.Forms;

namespace DokanNetMirror
{
    internal class ChunkRequest
    {
        public long ChunkIndex;
        public long Offset;
        public long Length;
        public long BufferPos;
        public long FileOffset;
    }
    class JsonShareOptions
    {
        public string path;
        public string access;
    }
    class ProcessInfo
    {
        public int ProcessId;
        public string Name;
    }
}
