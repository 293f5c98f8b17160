/*
 * Tracks which files are locked; each record pairs a file name with the channel that took the
 * lock.
 */
namespace PriviTro
{
   

    public class FileLocks : System.Collections.Generic.List<FileLock>
    {
        public FileLock Find(string fileName)
        {
            foreach (var fl in this)
            {
                if (fl.FileName == fileName)
                    return fl;
            }

            return null;
        }

        /// <summary>
        /// Appends without checking for an existing entry, so one name can be locked more than
        /// once; Find and Unlock(fileName) act on the first match only.
        /// </summary>
        public FileLock Lock(ApiChannel channel, string fileName)
        {
            var fl = new FileLock();

            fl.FileName = fileName;
            fl.Channel = channel;

            Add(fl);

            NodeNet.Node.Log("Lock file " + fileName, "Lock");

            return fl;
        }

        /// <summary>
        /// Only logs and returns true; both Unlock overloads remove an entry only when this returns
        /// true.
        /// </summary>
        private bool Unlocked(FileLock fl)
        {
            NodeNet.Node.Log("Unlock file " + fl.FileName, "Unlocked");
            return true;
        }

        /// <summary>
        /// Matches by reference, so the record must be the exact object that Lock returned; null is
        /// ignored.
        /// </summary>
        public void Unlock(FileLock fl)
        {
            if (fl == null)
                return;

            for (int i = 0; i < Count; i++)
            {
                if (this[i] == fl)
                {
                    if (Unlocked(fl))
                        RemoveAt(i);
                    break;
                }
            }
        }

        public void Unlock(string fileName)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].FileName == fileName)
                {
                    if (Unlocked(this[i]))
                        RemoveAt(i);
                    break;
                }
            }
        }



    }
}
