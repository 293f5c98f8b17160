/*
 * Tracks one side of a file: the current size and timestamp from this run's listing, which are not
 * serialized, and the previous ones kept in the cache. A null timestamp means the file is absent,
 * so the Did properties read the previous timestamp and the Does properties read the current one.
 * Each Did/DidNot and Does/DoesNot pair returns opposite values.
 */
using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
    public class SyncFileInfo
    {
        [JsonIgnore]
        public long CurrentSize;
        [JsonIgnore]
        public string CurrentLastModified;
        public long PreviousSize;
        public string PreviousLastModified;

        /// <summary>
        /// 1 when the size differs, 0 when size and timestamp both match, and -1 when only the
        /// timestamp differs; callers test it against 0. For example, sizes 100 and 100 with
        /// timestamps "t1" and "t2" give -1.
        /// </summary>
        [JsonIgnore]
        public int HasChanged {
            get {
                if (CurrentSize != PreviousSize) return 1;
                if (CurrentLastModified == PreviousLastModified) return 0;
                return -1;
            }
        }

        [JsonIgnore]
        public bool DidExist
        {
            get {
                if (PreviousLastModified == null)
                    return false;
                return true;
            }
            // The setters only accept the value meaning absent, which is asserted; they clear the
            // timestamp and leave the size untouched.
            set {
                Assert.AreEqual(false, value);
                PreviousLastModified = null;
            }
        }

        [JsonIgnore]
        public bool DidNotExist
        {
            get {
                if (PreviousLastModified == null)
                    return true;
                return false;
            }
            set {
                Assert.AreEqual(true, value);
                PreviousLastModified = null;
            }
        }

        [JsonIgnore]
        public bool DoesExist
        {
            get {
                if (CurrentLastModified == null)
                    return false;
                return true;
            }
            set {
                Assert.AreEqual(false, value);
                CurrentLastModified = null;
            }
        }

        [JsonIgnore]
        public bool DoesNotExist
        {
            get {
                if (CurrentLastModified == null)
                    return true;
                return false;
            }
            set {
                Assert.AreEqual(true, value);
                CurrentLastModified = null;
            }
        }

        /// <summary>
        /// True only when there is a current timestamp and no previous one.
        /// </summary>
        [JsonIgnore]
        public bool IsNew
        {
            get {
                if (PreviousLastModified == null && CurrentLastModified != null)
                    return true;
                return false;
            }
        }

        [JsonIgnore]
        public bool IsDeleted
        {
            get {
                if (CurrentLastModified == null && PreviousLastModified != null)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// SetCurrentFrom and SetPreviousFrom both read src's current values, so
        /// SetPreviousFrom(this) makes the current state the new baseline.
        /// </summary>
        public void SetCurrentFrom(SyncFileInfo src)
        {
            CurrentSize = src.CurrentSize;
            CurrentLastModified = src.CurrentLastModified;
        }

        public void SetPreviousFrom(SyncFileInfo src)
        {
            PreviousSize = src.CurrentSize;
            PreviousLastModified = src.CurrentLastModified;
        }
    }
}
