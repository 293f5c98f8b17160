using DokanNet;

namespace PriviTro
{
    // Requests and replies of the dokan.* commands, which the virtual drive (004, Mirror) sends on
    // a channel to the device that holds the file and DokanModule answers. A reply is "OK {json}";
    // a read reply, and an open that asked for data, are followed by one binary payload.
    // File names are the drive's, "\DEVICE\share\path" or "/DEVICE/share/path".

    /// <summary>
    /// dokan.createfile: opens (or creates) FileName on the channel; a non-zero Length also reads
    /// that many bytes from Offset.
    /// </summary>
    public class CmdDokanCreateFileRequest
    {
        public string FileName;
        public int Access;
        public int Share;
        public int Mode;
        public int Options;
        public int Attributes;
        public bool IsDirectory;
        public long Offset;
        public int Length;
    }

    public class CmdDokanCreateFileResponse
    {
        public NtStatus Result;
        /// <summary>
        /// A file is open on the channel (it may be so even when Result is not Success).
        /// </summary>
        public bool FileOpened;
        public bool IsDirectory;
        public int Attributes;
        public string CreationTime;
        public string LastAccessTime;
        public string LastWriteTime;
        public long Length;
        /// <summary>
        /// Size of the binary payload that follows the reply.
        /// </summary>
        public int BytesRead;
    }

    public class CmdDokanGetFileInfoRequest
    {
        public string FileName;
    }

    public class CmdDokanGetFileInfoResponse
    {
        public NtStatus Result;
        public int Attributes;
        public string CreationTime;
        public string LastAccessTime;
        public string LastWriteTime;
        public long Length;
    }

    /// <summary>
    /// dokan.readfile: Length bytes from Offset of the file open on the channel, or of file Name
    /// when it is set. Chunk is the index of the first chunk asked for.
    /// </summary>
    public class CmdDokanReadFileRequest
    {
        public string Name;
        public long Offset;
        public int Length;
        public int Chunk;
    }

    /// <summary>
    /// dokan.writefile: the Length bytes that follow the command go to Offset of the file open on
    /// the channel.
    /// </summary>
    public class CmdDokanWriteFileRequest
    {
        public long Offset;
        public int Length;
    }

    public class CmdDokanWriteFileResponse
    {
        public NtStatus Result;
    }

    public class CmdDokanSetAttrRequest
    {
        public string FileName;
        public int Attributes;
    }

    public class CmdDokanSetAttrResponse
    {
        public NtStatus Result;
        /// <summary>
        /// The attributes the file has afterwards.
        /// </summary>
        public int Attributes;
    }

    /// <summary>
    /// Times are time stamps (Node.GetTimeStamp); a null one is left as it is.
    /// </summary>
    public class CmdDokanSetFileTimeRequest
    {
        public string FileName;
        public string CreationTime;
        public string LastAccessTime;
        public string LastWriteTime;
    }

    public class CmdDokanSetFileTimeResponse
    {
        public NtStatus Result;
    }

    public class CmdDokanDelFileRequest
    {
        public string FileName;
    }

    public class CmdDokanDelFileResponse
    {
        public NtStatus Result;
    }

    public class CmdDokanDelDirRequest
    {
        public string FileName;
    }

    public class CmdDokanDelDirResponse
    {
        public NtStatus Result;
    }

    public class CmdDokanMoveFileRequest
    {
        public string OldFileName;
        public string NewFileName;
        public bool Replace;
        public bool IsDirectory;
    }

    public class CmdDokanMoveFileResponse
    {
        public NtStatus Result;
    }

    /// <summary>
    /// dokan.setfilelength: sets the length of the file open on the channel.
    /// </summary>
    public class CmdDokanSetFileLengthRequest
    {
        public long Length;
    }

    public class CmdDokanSetFileLengthResponse
    {
        public NtStatus Result;
    }

    /// <summary>
    /// dokan.cleanup: Op "closefile" closes the file open on the channel; "deletefile" and
    /// "deletefolder" delete FileName.
    /// </summary>
    public class CmdDokanCleanupRequest
    {
        public string Op;
        public string FileName;
    }
}
