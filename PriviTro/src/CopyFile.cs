using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PriviTro {
	/// <summary>
	/// This is used in the request text
	/// </summary>
	public class CmdCopyFile {
		public string name;
		public long size;		// Useful for file transfer progress
		public string modified;	// Optional: modified time stamp
		public CmdCopyFile() {
			// A size of -1 means unknown, matching the AddFile default.
			size = -1;
		}
	}
	public class CmdCopyResponse_Token {
		/// <summary>
		/// Serialized as lowercase "token".
		/// </summary>
		[JsonProperty("token")]
		public string Token;
	}

	/// <summary>
	/// For a copy "copy" request
	/// </summary>
	public class CmdCopyRequest {
		public List<CmdCopyFile> files;
		public string sourceFolder;
		public string overwrite;		// never, conflict, age, always
		public string to;
		public string op;
		public string token;
		public string reportProgress;

		public int FileCount {
			get {
				// files stays null until the first AddFile, so a request with no entries counts 0.
				if (this.files == null) return 0;
				return this.files.Count;
			}
		}
		// Add a file entry; size and modified time stamp are optional.
		public CmdCopyFile AddFile(string name, long size=-1, string modifiedTimeStamp=null) {
			CmdCopyFile f = new CmdCopyFile();
			f.name = name;
			f.size = size;
			f.modified = modifiedTimeStamp;
			if (this.files == null) this.files = new List<CmdCopyFile>();
			this.files.Add(f);
			return f;
		}
		// Sort the "files" by their modified time stamp.
		public void SortByTimeModified() {
			if (this.files == null) return;
			// String.Compare puts null before any text, so entries without a time stamp sort
			// first. Stamps compare as text, so they sort by time only when all share one
			// fixed-width format. Entries with equal stamps may change order.
			this.files.Sort(delegate(CmdCopyFile x, CmdCopyFile y) {
				return String.Compare(x.modified, y.modified);
			});
		}
		public CmdCopyFile FindFileByName(string name) {
			if (files == null) return null;
			foreach (var f in this.files) {
				// Exact, case-sensitive match; with duplicate names only the first entry is found.
				if (f.name == name) return f;
			}
			return null;
		}
	}

	public class CopyQueueFolder {
		public CopyQueueFolder Parent;
		public string Path;			// Full path
		public string PathUpper;	// Full path, upper case.
		public int Count;			// Count of files, total, within all subfolders.
		public bool WantDelete;	// For moving, after copy is complete, erase the items.
	}

	/// <summary>
	/// One item in the copy queue.
	/// </summary>
	public class CmdCopyItem {
		public CopyQueueFolder Folder;		// Normally for creating directories to receive files we already have in a folder
		public string MdFrom;				// privitro path from
		public string FsTo;					// path to
		public long Size;					// Size of this file
		/// <summary>
		/// Written to JSON as "Modified", not "ModifiedUtc".
		/// </summary>
		[JsonProperty("Modified")]
		public string ModifiedUtc;			// ISO format yyyy-mm-ddThh:mm:dd.sss
		public bool IsFolder;
	}

	public class CmdCopyProgress {
		public string name;
		public long size;
	}

	public class CmdCopyError {
		public string name;
		public string error;
	}
	public class CmdCopyOverwritePrompt {
		public string name;
		public long sourcesize;
		public long destsize;
		public string sourcedate;
		public string destdate;
	}
}
