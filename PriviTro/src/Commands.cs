/*
 * Plain data shapes for sync settings and for several commands: resolving a sync conflict, setting
 * an IP, getting a public link for a file, and deleting files with progress records. Where a
 * JsonProperty attribute is present, it maps a PascalCase field to a lowercase JSON name; other
 * fields serialize under their own names.
 */
using Newtonsoft.Json;

namespace PriviTro
{
    /// <summary>
    /// Settings for syncing two folders, named alpha and prime; each direction has its own three
    /// flags, for new, modified and deleted items.
    /// </summary>
    public class SyncOptions
    {
        public string name;
        public string alphaFolder;
        public bool copyNewAlphaToPrime;
        public bool copyModifiedAlphaToPrime;
        public bool copyDeleteAlphaToPrime;

        public string primeFolder;
        public bool copyNewPrimeToAlpha;
        public bool copyModifiedPrimeToAlpha;
        public bool copyDeletePrimeToAlpha;

        public string conflictResolution;
        public bool wifiOnly;
        public bool directOnly;

        /// <summary>
        /// Held as a plain string, so its format is whatever the writer put there.
        /// </summary>
        public string lastSyncTimestamp;
        public bool paused;
    }

    public class CmdSyncResolveRequest
    {
        public string target;
        public string remoteFolder;
        public string winner;
    }

    public class CmdSyncResolveResponse
    {
    }

    public class CmdSetipRequestArgs
    {
        public string ip;
    }

    public class CmdGetPublicLinkRequest
    {
        [JsonProperty(PropertyName = "file")]
        public string File;
    }
    public class CmdGetPublicLinkResult
    {
        [JsonProperty(PropertyName = "link")]
        public string Link;
    }

    public class CmdDeleteRequest
    {
        [JsonProperty(PropertyName = "files")]
        public string[] Files;
        /// <summary>
        /// ReportProgress and Token are plain strings passed through as given.
        /// </summary>
        [JsonProperty(PropertyName = "reportProgress")]
        public string ReportProgress;
        [JsonProperty(PropertyName = "token")]
        public string Token;

    }

    
        public class CmdDeleteProgress
    {
        public string name;
        public string status;
        /// <summary>
        /// FileName and LockedBy are left out of the JSON when null, so a progress record carries
        /// them only when set.
        /// </summary>
        [JsonProperty(PropertyName = "filename", NullValueHandling = NullValueHandling.Ignore)]
        public string FileName;
        [JsonProperty(PropertyName = "lockedby", NullValueHandling = NullValueHandling.Ignore)]
        public string LockedBy;
    }
}
