/*
 * Pairs the Alpha and Prime state of one file name; DontPersist, which is not serialized, marks
 * conflict copies and deleted entries.
 */
using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
    public class SyncFile
    {
        public string Name;
        public SyncFileInfo Alpha;
        public SyncFileInfo Prime;
        [JsonIgnore]
        public bool DontPersist;

        public SyncFile()
        {
            Alpha = new SyncFileInfo();
            Prime = new SyncFileInfo();
        }

        /// <summary>
        /// Deleting only flags the entry; the real file deletes are queued on the copier by Sync.
        /// </summary>
        public void Delete()
        {
            DontPersist = true;
        }
    }
}
