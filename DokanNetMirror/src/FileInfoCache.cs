/*
 * Keeps an in-memory tree of FileCacheEntry nodes for paths such as "\a\b.txt", rooted at Root and
 * guarded by one lock object. GetFolder and SetFolderExists walk a path one backslash-separated
 * part at a time and create missing folder entries as they go. GetFile adds an IDK placeholder
 * under the parent folder for an unknown name. ClearOld ages the tree: Fresh entries turn Stale
 * after StaleAge, and unreferenced Stale or Invalid entries with no children are pruned after
 * ExpireAge.
 */
using DokanNet;
using NodeNet;
using System;
using System.IO;
using PriviTro;

namespace DokanNetMirror {
	public class FileInfoCache {
		/// <summary>
		/// Set in the constructor to 10 s and 30 min in Node ticks; static, so each new cache
		/// resets them for every instance.
		/// </summary>
		public static long StaleAge;
		public static long ExpireAge;
		public FileCacheEntry Root;
		object locker;
		long tcLastCleared;

		/// <summary>
		/// Cutoff ticks set by ClearOld for SetStale: entries last updated before tcStale go stale,
		/// and those before tcExpire may expire.
		/// </summary>
		long tcStale;
		long tcExpire;

		public FileInfoCache() {
			StaleAge = Node.MsToTicks(10000);
			ExpireAge = Node.MsToTicks(1800000);
			this.tcLastCleared = 0;
			this.locker = new Object();
			this.ClearAll();
		}

		public void Dump() {
			this.Root.Dump("");
		}

		/// <summary>
		/// Takes no lock itself; GetFile calls it while holding the lock.
		/// </summary>
		public FileCacheEntry FindFile(string fileName) {
			if  (fileName == "\\") return this.Root;
			return this.Root.FindFileRecursive(fileName);
		}

		public FileCacheEntry GetFile(string fileName) {
			// GetFolder takes the same lock, which C# allows because a thread can re-enter a lock
			// it already owns.
			lock (this.locker) {
				FileCacheEntry x = FindFile(fileName);
				if (x == null) {
					// For "\a\b.txt", n is the last backslash, which gives the name "b.txt" and
					// the parent "\a".
					int n = fileName.LastIndexOf("\\");

					x = new FileCacheEntry();
					x.Name = fileName.Substring(n + 1);
					x.Type = FileCacheEntry.EntryType.IDK;
					x.Exists = false;

					FileCacheEntry fi = GetFolder(fileName.Substring(0, n));
					if (fi == null) return null;
					if (fi.IsFile) return null;		// should not happen--GetFolder(a\b.txt\c) can't happen
					// No entry is created under a file or under a folder cached as not found.
					if (fi.CacheResult == DokanNet.NtStatus.ObjectNameNotFound) {
						return null;
					}

					fi.OpenForWrite();
					fi.AddSortedFile(x);
					fi.Close();
					App.Log("GetFile created "  + x.Debug());
				}
				// The entry found or created must match the requested path, ignoring case.
				if (fileName.ToUpper() != x.FullName.ToUpper()) {
					App.Log("GetFile "+fileName);
					App.Log("GetFile x="+x.Debug());
					Assert.Fail();
				}
				return x;
			}
		}

		public FileCacheEntry GetFolder(string fileName) {
			lock (this.locker) {
				if  (fileName == "\\") return this.Root;
				FileCacheEntry x = this.Root;
				// The leading backslash leaves t[0] empty, so the walk starts at index 1; "\a\b"
				// visits "a" then "b".
				string[] t = fileName.Split('\\');
				for (int i = 1; i <= t.GetUpperBound(0); ++i) {
					if (x.IsFile) return null;
					FileCacheEntry n = x.FindFile(t[i]);
					if (n == null) {
						// we may get empty folders, so pre-emptively create it
						n = new FileCacheEntry();
						n.OpenForWrite();
						n.Name = t[i];
						n.Type = FileCacheEntry.EntryType.FOLDER;
						n.Attributes = FileAttributes.Directory;
						n.CreationTime = DokanOperationProxy.ToFileTime(DateTime.Now);
						n.LastAccessTime = DateTime.Now;
						n.LastWriteTime = DateTime.Now;
						n.Length = 0;
						// Created folders count as not existing until SetFolderExists marks them.
						n.Exists = false;
						n.Close();
						x.OpenForWrite();
						// The parent is forced to FOLDER because it now has a child.
						x.Type = FileCacheEntry.EntryType.FOLDER;
						x.AddSortedFile(n);
						x.Close();
						App.Log("GetFolder created "+n.Debug());
					}
					x = n;

				}
				x.AssertIs(fileName);
				return x;
			}
		}

		/// Marks every folder along the given path as existing, creating missing
		/// folder entries in the cache, so that any children of the folder can
		/// check if it exists.

		public void SetFolderExists(string folder) {
			lock (this.locker) {
				FileCacheEntry x = this.Root;
				string[] t = folder.Split('\\');
				for (int i = 1; i <= t.GetUpperBound(0); ++i) {
					if (x.IsFile) {
						// this might happen if this API was not called with a folder
						return;
					}
					FileCacheEntry n = x.FindFile(t[i]);
					if (n == null) {
						App.Log("SetFolderExists creating folder "+t[i]);
						n = new FileCacheEntry();
						n.OpenForWrite();
						n.Name = t[i];
						n.Type = FileCacheEntry.EntryType.FOLDER;
						n.Attributes = FileAttributes.Directory;
						n.CreationTime = DokanOperationProxy.ToFileTime(DateTime.Now);
						n.LastAccessTime = DateTime.Now;
						n.LastWriteTime = DateTime.Now;
						n.Length = 0;
						n.Close();
						x.OpenForWrite();
						if (x.Type == FileCacheEntry.EntryType.IDK) x.Type = FileCacheEntry.EntryType.FOLDER;
						x.AddSortedFile(n);
						x.Close();
					}

					// Every entry on the path is marked existing, and any non-Success cached
					// result is reset to Success with status New.
					n.Exists = true;
					if (n.CacheResult != 0) {
						if (n.Type != FileCacheEntry.EntryType.FOLDER && n.Type != FileCacheEntry.EntryType.IDK) Assert.Fail(n.FullName+" is "+n.Type.ToString()+" instead of 1(folder)");
						App.Log("Set "+n.FullName+" from "+n.CacheResult.ToString()+" to Success");
						n.OpenForWrite();
						if (n.Type == FileCacheEntry.EntryType.IDK) {
							n.Type = FileCacheEntry.EntryType.FOLDER;
						}
						n.Attributes = FileAttributes.Directory;
						n.Status = CacheStatus.New;
						n.CacheResult = DokanNet.NtStatus.Success;
						n.Close();
					}
					x = n;
				}
				x.AssertIs(folder);
			}
		}

		/// <summary>
		/// Updates the validitly of a cached file, expiring it if necessary.
		/// if true returned, caller must remove it from the cache.
		/// </summary>
		bool SetStale(FileCacheEntry f) {
			// b stays true only if every child was removed, the only case in which this entry may
			// itself expire.
			bool b = true;
			if (f.Type == FileCacheEntry.EntryType.FOLDER) {
				if (f.Files != null) {
					f.OpenForWrite();
					int i = 0;
					// i advances only when a child stays, because RemoveAt shifts the next child
					// into slot i.
					while (i < f.Files.Count) {
						FileCacheEntry e = f.Files[i];
						if (SetStale(e) == false) {
							b = false;
							++i;
						} else {
							App.Log("Removing from cache: "+e.Debug());
							f.Files.RemoveAt(i);
						}
					}
					f.Close();
				}
				// The folder's listing ages on its own clock, FilesTick.
				if (f.FilesStatus == CacheStatus.Fresh) {
					if (f.FilesTick < this.tcStale) {
						f.FilesStatus = CacheStatus.Stale;
						App.Log("Set FilesStatus: "+f.Debug());
					}
				}
			}
			if (f.Status == CacheStatus.Fresh) {
				if (f.TickLastUpdated < this.tcStale) {
					f._status = CacheStatus.Stale;
					App.Log("Set stale: "+Node.TicksToMs(this.tcStale-f.TickLastUpdated).ToString()+", "+f.Debug());
				}
			}
			if (b) {		// if variable b is set, then no children remain
							// do dont expire items if in use by an open handle
				if (f.Status == CacheStatus.Stale || f.Status == CacheStatus.Invalid) {
					if (f.TickLastUpdated < this.tcExpire) {
						// Entries still referenced by an open handle are never removed.
						if (f.RefCount == 0) {
							App.Log("Item expired: "+Node.TicksToMs(this.tcExpire-f.TickLastUpdated).ToString()+", "+f.Debug());
							return true;
						}
					}
				}
			}
			return false;
		}

		public void ClearOld() {
			lock (this.locker) {
				long tc = Node.TickCount;
				// Throttled, so a call within 100 ms of the last sweep does nothing.
				if (this.tcLastCleared + Node.MsToTicks(100) > tc) {
					// only check every 100ms
					return;
				}
				this.tcLastCleared = tc;
				// With StaleAge at 10 s, an entry updated 12 s ago falls before tcStale and
				// becomes Stale.
				this.tcStale = tc - FileInfoCache.StaleAge;
				this.tcExpire = tc - FileInfoCache.ExpireAge;
				SetStale(this.Root);
			}
		}

		public void ClearAll() {
			lock (this.locker) {
				// Replacing Root drops the whole tree; the new root is an existing folder with a
				// Success result.
				this.Root = new FileCacheEntry();
				this.Root.Type = FileCacheEntry.EntryType.FOLDER;
				this.Root.Name = "";
				this.Root.Exists = true;
				this.Root.CacheResult = DokanNet.NtStatus.Success;
			}
		}
	}
}
