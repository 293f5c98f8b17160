/*
 * Holds one node of an in-memory tree of file and folder metadata. Each folder's children are kept
 * sorted by upper-cased name, so lookups can binary search. Path lookups split on backslashes and
 * walk down from this entry through FindFile, which takes a read hold on each folder it searches.
 * ProcessListResult merges a listing into a folder in four steps: it marks stale children, updates
 * or adds folders, files and devices, drops the entries still marked, then re-sorts. AddSortedFile
 * and InnerFindFile assert that the caller already holds the entry.
 */
using DokanNet;
using PriviTro;
using NodeNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static DokanNetMirror.DokanOperationProxy;

namespace DokanNetMirror
{
	public class FileCacheEntry : BaseCacheEntry
	{
		/// <summary>
		/// Null only for the root, whose name must be ""; FullName and AssertIs rely on this.
		/// </summary>
		public FileCacheEntry Parent;

		int _Type = EntryType.IDK; // 0 = unknown, 1 = folder, 2 = file
		string _Name;

		public FileAttributes Attributes;
		public long CreationTime;   // this is a FILETIME https://msdn.microsoft.com/en-us/library/ms724284(v=vs.85).aspx
		public DateTime? LastAccessTime;
		public DateTime? LastWriteTime;
		public long Length;
		public NtStatus CacheResult;
		/// <summary>
		/// Children ordered for BinarySearch; the Type setter creates the list when the entry
		/// becomes a folder, so for other entries it may be null.
		/// </summary>
		public List<FileCacheEntry> Files;
		public long FilesTick;
		public CacheStatus FilesStatus; // only valid for directories - the status of the current file/folder only
		public string Special; // if set, this is a special folder and it should not have dokan Accessing enabled
		public bool Exists = false;
		/// <summary>
		/// Counter adjusted while ProcessListResult merges a listing; the removal sweep runs unless
		/// it equals Files.Count.
		/// </summary>
		int nUpdated;

		public FileCacheEntry()
		{

		}

		/// <summary>
		/// Only ever grows Length: with Length 100, a length of 50 leaves 100 and 150 sets 150.
		/// With no writer the update happens under the monitor lock; otherwise it is bracketed by
		/// OpenForRead and Close.
		/// </summary>
		public void SetMaxLength(long length)
		{
			lock (this)
			{
				if (nWriters == 0)
				{
					if (length > Length)
						Length = length;
					return;
				}
			}
			OpenForRead();
			if (length > Length)
				Length = length;
			Close();
		}


		/// <summary>
		/// Logs this entry, then each child recursively with two more spaces of indent per level,
		/// while holding this entry open for reading.
		/// </summary>
		public void Dump(string indent = "")
		{
			OpenForRead();
			App.Log(indent + Debug());
			if (Files != null)
			{
				foreach (var f in Files)
					f.Dump(indent + "  ");
			}
			Close();
		}

		// they are more explicit and they read better
		// than checking the type is 1
		public bool IsFile
		{
			get
			{
				if (_Type == EntryType.FILE)
					return true;
				return false;
			}
		}

		public bool IsDirectory
		{
			get
			{
				if (_Type == EntryType.FOLDER)
					return true;
				return false;
			}
		}

		public int Type
		{
			get { return _Type; }
			// Type may only move away from unknown; a change between two known types logs the
			// entry and fails the assertion. Becoming a folder creates the child list if it is
			// missing.
			set
			{
				if (value == _Type)
					return;
				if (_Type != EntryType.IDK)
				{
					App.Log("Setting Type to " + value + " but it is " + _Type);
					App.Log(Debug());
					Assert.AreEqual(EntryType.IDK, _Type);
				}
				_Type = value;
				if (_Type == EntryType.FOLDER)
				{
					if (Files == null)
						Files = new List<FileCacheEntry>();
				}
				else
				{

				}
			}
		}

		public void AddFile(FileCacheEntry item)
		{
			AddSortedFile(item);
		}

		/// <summary>
		/// Requires a writer hold. The new child's Parent is set to this entry, and the child is
		/// inserted where BinarySearch says, keeping Files ordered. A name already present,
		/// ignoring case, fails the assertion.
		/// </summary>
		public void AddSortedFile(FileCacheEntry item)
		{
			if (nWriters == 0)
			{
				Assert.Fail("AddSortedFile - not locked, nReaders=" + nReaders + ", nWriters=" + nWriters);
			}
			Assert.AreNotEqual("", item.Name, "'' is root - you can't add it");
			item.Parent = this;
			int idx = BinarySearch(item.Name);
			if (idx >= 0)
				Assert.Fail(item.Name + " already exists in cache: " + item.Debug());
			// Turns the negative search result back into an insertion index; for example, -3
			// becomes 2.
			idx = ~idx;
			Files.Insert(idx, item);
		}

		/// <summary>
		/// Returns null without taking a hold when there is no child list; otherwise searches under
		/// a read hold.
		/// </summary>
		public FileCacheEntry FindFile(string name)
		{
			if (Files == null)
				return null;

			OpenForRead();
			var ret = InnerFindFile(name);
			Close();
			return ret;
		}

		// binary search
		int BinarySearch(string name, bool debug = false)
		{
			int first = 0;
			int last = Files.Count - 1;
			int middle = 0;
			name = name.ToUpper();
			while (first <= last)
			{
				middle = first + (last - first) / 2;
				int r = string.Compare(name, Files[middle].UpperName);
				if (r == 0)
				{
					return middle;
				}
				if (r < 0)
				{
					last = middle - 1;
				}
				else
				{
					first = middle + 1;
				}
			}
			return ~first;
		}

		FileCacheEntry InnerFindFile(string name)
		{
			// The caller must already hold a reader or writer count; this search takes no hold of
			// its own.
			if (nReaders + nWriters == 0)
			{
				Assert.Fail("InnerFindFile - not locked, nReaders=" + nReaders + ", nWriters=" + nWriters);
			}

			if (Files == null)
				return null;

			int idx = BinarySearch(name);

			if (idx < 0)
			{
				return null;
			}
			return Files[idx];
		}

		public FileCacheEntry FindFileRecursive(string fileName)
		{
			// Splits at the last backslash. With none, the name is looked up in this entry; a
			// single leading backslash is stripped; otherwise the folder part is resolved first.
			// For "\docs\a.txt", "\docs" is resolved and then "a.txt" is looked up there.
			int bs = fileName.LastIndexOf("\\");
			if (bs == -1)
				return FindFile(fileName);
			if (bs == 0)
			{
				return FindFile(fileName.Substring(1));
			}
			FileCacheEntry dir = FindFolder(fileName.Substring(0, bs));
			if (dir == null)
				return null;
			Assert.AreEqual(fileName.Substring(0, bs).ToUpper(), dir.FullName.ToUpper());
			return dir.FindFile(fileName.Substring(bs + 1));
		}

		public FileCacheEntry FindFolder(string fileName)
		{
			string[] parts = fileName.Split(new char[] { '\\' });
			// Starts at segment 1 because a leading backslash yields an empty first segment; in a
			// path without one, the first name is skipped.
			return FindFolder(parts, 1, this);
		}

		/// <summary>
		/// Descends one segment per call. It returns the entry reached when the segments run out,
		/// or null at the first missing name, without checking that the entry found is a folder.
		/// </summary>
		public FileCacheEntry FindFolder(string[] fileName, int idx, FileCacheEntry root)
		{
			if (idx > fileName.GetUpperBound(0))
				return root;
			var f = root.FindFile(fileName[idx]);
			if (f == null)
				return null;
			return FindFolder(fileName, idx + 1, f);
		}

		public override string Debug()
		{
			string ret = "FCE" + ID + " '" + FullName + "', ";
			if (Parent != null) ret += ", Parent=" + Parent.ID;
			ret += "', RefCount=" + RefCount + ", Length=" + Length + ", Result=" + CacheResult + ", Status=" + Status + ", nReaders=" + nReaders + ", nWriters=" + nWriters;
			if (Type == EntryType.IDK)
				ret += ", Type=0(unknown)";
			else if (Type == EntryType.FOLDER)
				ret += ", Type=1(directory)";
			else if (Type == EntryType.FILE)
				ret += ", Type=2(file)";
			else ret += ", Type=" + Type;
			ret += ", FilesStatus=" + FilesStatus + ", Attributes=" + Attributes + ", Tick=" + TickLastUpdated + ", CreatedAtTick=" + CreatedAtTick + ", CurrentTick=" + Node.TickCount + ", Exists=" + Exists;
			if (Locked)
				ret += ", Locked=true";
			return ret;
		}

		public string FullName
		{
			get
			{
				// Prepends each ancestor's name followed by a backslash; the root's empty name
				// supplies the leading backslash. For example, root > docs > a.txt gives
				// "\docs\a.txt".
				string ret = _Name;
				if (Parent == null)
				{
					Assert.AreEqual("", _Name);
					return "\\";
				}
				for (FileCacheEntry scan = Parent; scan != null; scan = scan.Parent)
				{
					ret = scan.Name + @"\" + ret;
				}
				return ret;
			}
		}

		public void AssertIs(string folder)
		{
			// "" and "\" both mean the root, which is checked by having no parent; any other path
			// is compared with FullName ignoring case.
			if (folder == "" || folder == "\\")
			{
				if (Parent != null)
				{
					App.Log("folder=" + folder);
					App.Log("this.FullName=" + FullName);
					Assert.IsNull(Parent);
				}
			}
			else
				Assert.AreEqual(folder.ToUpper(), FullName.ToUpper());
		}

		public string Name
		{
			get { return _Name; }
			set
			{
				// The value is stored before the check, so a name containing a backslash is
				// already in place when the assertion fails.
				_Name = value;
				if (value != null)
					Assert.AreEqual(false, value.Contains(@"\"));
			}
		}

		public string UpperName
		{
			// Recomputed on every call; BinarySearch compares against it, so the order of Files
			// must agree with comparing upper-cased names.
			get { return _Name.ToUpper(); }
		}

		void ProcessFolders(List<JListFolder> folders)
		{
			if (folders == null)
				return;

			foreach (var folder in folders)
			{
				string name = null;
				// A linked folder appears under the user part of its parsed path, and only when
				// that user differs, ignoring case, from the local user; otherwise the name stays
				// null and the folder is skipped.
				if (folder.HasTag("link"))
				{
					var p = new MyDrivePath();
					p.Parse(folder.name);
					if (p.User != null)
					{
						if (p.User.ToUpper() != App.con.LocalUserNameUpper)
						{
							name = p.User;
						}
					}
				}
				else
				{
					name = folder.name;

				}
				if (string.IsNullOrEmpty(name))
					continue;

				FileCacheEntry file;
				file = InnerFindFile(name);
				if (file == null)
				{
					file = new FileCacheEntry();
					file.Name = name;
					file.Exists = true;
					AddFile(file);
				}
				else
				{
					nUpdated++;
				}
				// Both new and existing entries are rewritten as folders stamped with the current
				// time; an existing entry of another known type fails the Type assertion. Special
				// is copied only when set, so an earlier value survives.
				file.OpenForWrite();
				file.Type = EntryType.FOLDER;
				file.Attributes = FileAttributes.Directory;
				file.CacheResult = NtStatus.Success;
				file.CreationTime = ToFileTime(DateTime.Now);
				file.LastAccessTime = DateTime.Now;
				file.LastWriteTime = DateTime.Now;
				if (folder.Special != null)
					file.Special = folder.Special;
				file.SetFresh();
				file.Close();
				Assert.IsNull(folder.items);

			}
		}

		// delete any references to folders/files that have expired

		// you must have this locked and the entry you passed in locked

		public void ProcessListResult(JListFolder folder, long tc)
		{
			if (folder == null)
				return;

			nUpdated = 0;
			// Assumes this entry is a folder with a child list. Unlocked children last updated at
			// or before tc get tick 0, and any that the passes below do not refresh are removed by
			// the sweep.
			foreach (var f in this.Files)
			{
				if ((!f.Locked) && (f.TickLastUpdated <= tc))
				{
					// gets set back in ProcessFolder if it is still around
					f.TickLastUpdated = 0;
				}
				else
				{
					nUpdated--;
				}
			}

			ProcessFolders(folder.folders);

			if (folder.items != null)
			{
				foreach (var item in folder.items)
				{
					FileCacheEntry file;
					file = InnerFindFile(item.name);
					if (file == null)
					{
						file = new FileCacheEntry();
						file.Name = item.name;
						file.Exists = true;
						file.Type = EntryType.FILE;
						AddFile(file);
					}
					else
						nUpdated--;
					// Only entries with tick 0, such as those marked above, are rewritten; a child
					// that is locked or was updated after tc keeps its cached values.
					if (file.TickLastUpdated == 0)
					{
						file.OpenForWrite();
						file.CacheResult = NtStatus.Success;
						file.Attributes = 0;
						if (item.attr != null)
						{
							// Each of r, a, s and h adds its attribute, and other characters are
							// ignored; for example, "rh" gives ReadOnly | Hidden, and no match
							// gives Normal.
							for (int i = 0; i < item.attr.Length; i++)
							{
								char c = item.attr[i];
								if (c == 'r')
									file.Attributes |= FileAttributes.ReadOnly;
								else if (c == 'a')
									file.Attributes |= FileAttributes.Archive;
								else if (c == 's')
									file.Attributes |= FileAttributes.System;
								else if (c == 'h')
									file.Attributes |= FileAttributes.Hidden;
							}
						}
						if (file.Attributes == 0)
							file.Attributes = FileAttributes.Normal;
						// The creation and access stamps are read as UTC and the modified stamp as
						// local time, and CreationTime is kept as a FILETIME value; a missing
						// stamp leaves the old value.
						if (!string.IsNullOrEmpty(item.CreatedUtc))
							file.CreationTime = ToFileTime(Node.TimeStampToUtcDateTime(item.CreatedUtc));
						if (!string.IsNullOrEmpty(item.LastAccessedUtc))
							file.LastAccessTime = Node.TimeStampToUtcDateTime(item.LastAccessedUtc);
						if (!string.IsNullOrEmpty(item.modified))
							file.LastWriteTime = Node.TimeStampToLocalDateTime(item.modified);
						file.Length = item.size;
						file.SetFresh();
						file.Close();
					}
				}
			}

			ProcessFolders(folder.devices);

			// remove any entries not updated
			if (!(nUpdated == Files.Count))
			{
				// After RemoveAt, the next entry shifts into slot i, so i is stepped back to check
				// it too.
				for (int i = 0; i < Files.Count; i++)
				{
					if (Files[i].TickLastUpdated == 0)
					{
						Files.RemoveAt(i);
						i--;
						continue;
					}
				}
			}


			Files.Sort(new FileCacheEntryComparer());

		}

		/// <summary>
		/// Keeps the entry in place, but as Invalid and stamped with the current tick, so the
		/// parent's marking pass only resets it when tc is at or past that tick.
		/// </summary>
		public void Invalidate()
		{
			OpenForWrite();
			this.TickLastUpdated = Node.TickCount;
			_status = CacheStatus.Invalid;
			Close();
		}

	}
}
