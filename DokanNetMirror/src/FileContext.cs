/*
 * Holds per-handle state for a file or folder opened through Dokan and drives its conversation
 * with the server. Until BlockingOpen runs, the open stays deferred. BlockingOpen gets a channel,
 * sends dokan.createfile, waits on a Waiter for the reply and any preloaded bytes, and records the
 * outcome in the shared FileCacheEntry. CleanUp sends deletefolder, deletefile or closefile as
 * needed and moves State to Closed or MemoryMapped. Close then returns the channel, the cache lock
 * taken for writers and both cache references. Channel use is serialized through LockChannel and
 * UnlockChannel.
 */
#define EnableLogging

using NodeNet;
using System.Diagnostics;
using System;
using System.IO;
using PriviTro;

namespace DokanNetMirror {
	class FileContext  {
		public PriviTro.ApiChannel _ch;			// Allocated and released using App.GetChannel() and App.ReleaseChannel().
		object chLock;								// Locks the channel when it's in use.
		public int ID;
		public bool IsDirectory;					// true if opened as a folder
		FileCacheEntry _Cache;						// cached information about this file

		public ReadCacheFile ReadCache;			// if opened for READ as a FILE, this contains cache info

		public FileContextState State;
		bool isExplorer;							// used to indicate if the file was opened by Windows File Explorer.
		bool bCanDelete;							// used for the delete-on-open on non-existance file work-around

		public DokanNet.FileAccess Access;
		public System.IO.FileShare Share;
		public System.IO.FileMode Mode;
		public System.IO.FileOptions Options;
		public System.IO.FileAttributes Attributes;

		public bool OpenForWrite;					// true if opened with a write flag
		public string FileName;

		public int nReads;							// for ReportAllReads
		public string Reads;						// for ReportAllReads
		public int FirstChunk;						// for ReportAllReads
		public int LastChunk;						// for ReportAllReads

		/// <summary>
		/// Channel ownership flag guarded by chLock: 1 while a caller holds the channel from
		/// LockChannel, 0 after UnlockChannel.
		/// </summary>
		int nLocked;								// when we lock to a chan in use, we wait
		/// <summary>
		/// Sized from res.BytesRead once the text reply arrives, then filled by the binary payload
		/// that follows; set to null if that payload has a different length.
		/// </summary>
		public byte[] openData;						// Holds data from callback from OnCreate

		/// <summary>
		/// A new context starts in DelayOpen, so nothing goes to the server until BlockingOpen or
		/// CleanUp needs it.
		/// </summary>
		public FileContext(DokanNet.IDokanFileInfo info) {
			this.isExplorer = Mirror.IsExplorer(info);
			this.State = FileContextState.DelayOpen;
			if (Mirror.TrackReads) {
				this.Reads = "";
				this.FirstChunk = 0;
				// -5 is the marker Close checks to report that no reads happened.
				this.LastChunk = -5;
			}
			this.ID = App.AllocateID();
			this.chLock = new object();
			this.bCanDelete = true;
		}

		/// <summary>
		/// Fetches the read cache entry for FileName only once per context and takes a reference
		/// that Close gives back; preloading is enabled unless Windows File Explorer opened the
		/// file.
		/// </summary>
		public ReadCacheFile EnsureHasReadCache() {
			if (this.ReadCache == null) {
				this.ReadCache = Mirror.ReadCache.Get(this.FileName);
				if (!this.isExplorer) this.ReadCache.EnablePreloading = true;
				this.ReadCache.AddRef();
			}
			return this.ReadCache;
		}

		/// <summary>
		/// Lock and Unlock use the monitor of this object itself, separate from chLock, and must be
		/// paired; CleanUp holds it across its whole server round-trip.
		/// </summary>
		public void Lock() {
			System.Threading.Monitor.Enter(this);
		}
		public void Unlock() {
			System.Threading.Monitor.Exit(this);
		}

		/// <summary>
		/// A non-null entry also sets IsDirectory from its type, FOLDER giving true and any other
		/// type false; null leaves IsDirectory unchanged.
		/// </summary>
		public FileCacheEntry Cache {
			get {
				return _Cache;
			}
			set {
				_Cache = value;
				if (value != null) {
					if (value.Type == FileCacheEntry.EntryType.FOLDER) IsDirectory = true;
					else IsDirectory = false;
				}
			}
		}

		/// <summary>
		/// Calls compile away in any file that does not define EnableLogging. With a channel
		/// attached, output looks like "[ch:7] [id=3] text".
		/// </summary>
		[Conditional("EnableLogging")]
		public void Log(string t) {
			t = "[id=" + this.ID.ToString() + "] " + t;
			if (this._ch != null) {
				t = "[ch:" + this._ch.uniq.ToString() + "] " + t;
			}
			App.Log(t);
		}

		public void CleanUp(string fileName, bool deleteOnClose) {
			// Delete-on-close is vetoed once BlockingOpen has seen AccessDenied for an Open with
			// DeleteOnClose.
			if (this.bCanDelete == false) deleteOnClose = false;
			if (this.State != FileContextState.DelayOpen
					&& this.State != FileContextState.Opened) {
				Assert.Fail("CleanUp - State is "+this.State.ToString()+" but should be DelayOpen or Opened");
				return;
			}
			Lock();
			// Pending writes are flushed before any close or delete request, so the server has the
			// data first.
			this.BlockingFlushWrites();
			PriviTro.CmdDokanCleanupRequest a = null;
			Log("Cleanup - DeleteOnClose="+deleteOnClose.ToString());
			if (this.Cache != null) Log("Cleanup - fc.Cache="+this.Cache.Debug());
			// A folder that is not being deleted needs no server request, so its channel is
			// released and it closes at once.
			if (this.IsDirectory) {
				if (deleteOnClose == false) {
					ReleaseChannel();
					State = FileContextState.Closed;
					Unlock();
					return;
				}
				a = new PriviTro.CmdDokanCleanupRequest();
				a.Op = "deletefolder";
				a.FileName = fileName;
			} else {
				if (deleteOnClose) {
					a = new PriviTro.CmdDokanCleanupRequest();
					a.Op = "deletefile";
					a.FileName = fileName;
				} else if (this.State == FileContextState.Opened) {
					// the file is open, and we're not going to delete it.
					// we simply need to notify the server that we're not using it any more
					a = new PriviTro.CmdDokanCleanupRequest();
					// No FileName is set for closefile; the request goes over the channel that
					// already carries the open file.
					a.Op = "closefile";
				} else {
					// A file that was never opened and is not deleted needs no request and moves
					// straight to MemoryMapped.
					State = FileContextState.MemoryMapped;
					Unlock();
					return;
				}
			}
			if (a != null) {
				// LockChannel returns null when no channel is attached, and then the context is
				// just marked Closed.
				PriviTro.ApiChannel c = LockChannel();
				if (c != null) {
					Waiter w = App.GetWaiter("dokan.cleanup");
					// On any reply this handler frees the channel, sets the final state (Closed
					// for folders, MemoryMapped for files) and releases the waiter, whatever the
					// payload type.
					c.OnInput(delegate(PriviTro.ConnectionInputArgs ia) {
						Mirror.AssertNotIdle();
						Log("Cleanup PayloadType="+ia.PayloadType.ToString()+", PayloadSize="+ia.PayloadSize.ToString()+", PayloadReceived="+ia.PayloadReceived.ToString());
						if (IsDirectory) {
							UnlockChannel();
							State = FileContextState.Closed;
						} else {
							UnlockChannel();
							State = FileContextState.MemoryMapped;
						}
						if (ia.IsText == false) {
							Log("Expected IsText payload but was "+ia.PayloadType.ToString());
							w.Release();
							return;
						}
						w.Release();
					}, 0);
					Mirror.Execute(c, "dokan.cleanup", a);
					w.Wait();
				} else {
					State = FileContextState.Closed;
				}
			}
			// Closed contexts give the channel back now; files kept in MemoryMapped hold it until
			// Close.
			if (State == FileContextState.Closed) {		// if we are dir or deleted
				ReleaseChannel();
			} else {
				Assert.AreEqual(FileContextState.MemoryMapped, State);
			}
			Unlock();
		}

		/// <summary>
		/// Runs a non-deleting CleanUp if none has happened yet, then always closes and releases
		/// the channel.
		/// </summary>
		public void Close(string fileName) {
			if (this.State == FileContextState.DelayOpen
			|| this.State == FileContextState.Opened) CleanUp(fileName, false);
			this.State = FileContextState.Closed;
			ReleaseChannel();

			if (Mirror.TrackReads) {
				// Appends the last chunk range; for example, FirstChunk 0 and LastChunk 12 add
				// ",0..12".
				this.Reads += ","+this.FirstChunk.ToString()+".."+this.LastChunk.ToString();
				if (this.LastChunk == -5) {
					Log("Reads on "+this.FileName+": None");
				} else {
					Log("Reads on "+this.FileName+": "+this.Reads);
				}
			}

			if (this.Cache != null) {
				// Only writers took Cache.Lock in BlockingOpen, so only they unlock it here.
				if (this.OpenForWrite) {
					// update the age the cached file, so we don't fetch it again soon
					this.Cache.TickLastUpdated = Node.TickCount;
					this.Cache.Unlock();
					Log("Unlocked "+this.Cache.Debug());
				}
				// Each Release drops this context's reference before the field is cleared.
				this.Cache.Release();
				this.Cache = null;
			}
			if (this.ReadCache != null) {
				this.ReadCache.Release();
				this.ReadCache = null;
			}
		}

		public void SetChannel(PriviTro.ApiChannel ch) {
			this._ch = ch;
		}

		/// <summary>
		/// Goes through LockChannel, so it waits until any current user has unlocked the channel
		/// before handing it back to App.
		/// </summary>
		public void ReleaseChannel() {
			if (this._ch == null) return;
			App.ReleaseChannel(LockChannel());
			this._ch = null;
		}

		/// <summary>
		/// The first caller to find nLocked at 0 sets it to 1 and gets the channel, while others
		/// wait on chLock until UnlockChannel pulses. Calls made from the event thread are logged
		/// with a stack trace.
		/// </summary>
		public PriviTro.ApiChannel LockChannel() {
			if (this._ch == null) return null;
			if (Node.IsEventThread()) {
				Log("Called "+this.ID.ToString()+":LockChannel on event thread "+Environment.StackTrace);
				App.FlushLog();
			}
			System.Threading.Monitor.Enter(this.chLock);
			// Loops because a woken waiter must check nLocked again; Monitor.Wait releases chLock
			// while waiting and reacquires it before returning.
			for (;;) {
				if (this.nLocked == 0) {
					nLocked = 1;
					System.Threading.Monitor.Exit(this.chLock);
					return this._ch;
				}
				SlowLockChannel();
			}
		}

		private void SlowLockChannel() {
			System.Threading.Monitor.Wait(this.chLock);
		}

		public void UnlockChannel() {
			if (this._ch == null) return;
			// Detaches the input handler first, so the next user's replies don't reach the old
			// delegate.
			this._ch.OnInput(null, 0);
			System.Threading.Monitor.Enter(this.chLock);
			this.nLocked = 0;
			System.Threading.Monitor.Pulse(this.chLock);
			System.Threading.Monitor.Exit(this.chLock);
		}

		/// <summary>
		/// Runs the deferred open and blocks until it finishes. A context already Opened returns
		/// Success at once, and a non-zero length is only accepted on that first call.
		/// </summary>
		public DokanNet.NtStatus BlockingOpen(long offset=0, int length=0) {
			if (State != FileContextState.DelayOpen) {
				if (length != 0) {
					Assert.Fail("length is "+length.ToString()+" but State="+State.ToString());
				}
				Assert.AreEqual(FileContextState.Opened, State);
				return DokanNet.NtStatus.Success;
			}

			string appFileName=App.FixFileName(FileName);
			Waiter w=App.GetWaiter("dokan.createfile");
			DokanNet.NtStatus result=DokanNet.NtStatus.Success;
			PriviTro.CmdDokanCreateFileResponse res = null;
			// GetChannel calls back with a channel or null, and every exit path in the callbacks
			// must release the waiter or the Wait below never returns.
			App.GetChannel(appFileName, delegate(PriviTro.ConnectionNewChannelArgs e) {
				if (e.Channel == null) {
					App.Log("FileContext.Open('"+this.FileName+"') got channel - null");
					result = DokanNet.NtStatus.ObjectNameNotFound;
					w.Release();
					return;
				}
				// The server answers with "OK " plus JSON. When BytesRead is above 0, a binary
				// payload of exactly that size follows and is copied into openData before the
				// waiter is released.
				e.Channel.OnInput(delegate(PriviTro.ConnectionInputArgs ia) {
					if (ia.IsBinary) {
						if (ia.Length != this.openData.Length) {
							this.openData = null;
							e.Channel.OnInput(null, 0);
							w.Release();
							Assert.Fail("TODO: this is possible if the connection dies");
							return;
						}
						Array.Copy(ia.Data, ia.Offset, this.openData, 0, ia.Length);
						e.Channel.OnInput(null, 0);
						w.Release();
					} else if (ia.IsText == false) {
						App.LogHigh("Expected IsText payload but was "+ia.PayloadType.ToString());
						result = DokanNet.NtStatus.ObjectNameNotFound;
						App.ReleaseChannel(e.Channel);
						w.Release();
					} else if (ia.IsText) {
						if (ia.Text.StartsWith("OK ") == false) {
							App.ReleaseChannel(e.Channel);
							result = DokanNet.NtStatus.ObjectNameNotFound;
							w.Release();
							return;
						}
						this.Log("  "+ia.Text);
						res = Json.TryParse<PriviTro.CmdDokanCreateFileResponse>(ia.Text.Substring(3));
						// The open counts as failed when the reply does not parse, or when the result
						// is not Success and no file was opened; a non-Success result with FileOpened
						// still keeps the channel.
						if (res == null || (res.Result != DokanNet.NtStatus.Success
						 && res.FileOpened == false)) {
							App.ReleaseChannel(e.Channel);
							result = res == null ? DokanNet.NtStatus.ObjectNameNotFound : res.Result;
							res = null;
							w.Release();
							return;
						}
						// From here the context owns the channel until ReleaseChannel in CleanUp
						// or Close.
						State = FileContextState.Opened;
						SetChannel(e.Channel);
						// With no data to preload the handler is detached now; otherwise it stays
						// to receive the binary payload.
						if (res.BytesRead == 0) {
							e.Channel.OnInput(null, 0);
							w.Release();
							return;
						}
						openData = new byte[res.BytesRead];
					}
				}, 0);
				PriviTro.CmdDokanCreateFileRequest a = new PriviTro.CmdDokanCreateFileRequest();
				a.FileName = appFileName;
				a.Access = (int)Access;
				a.Share = (int)Share;
				a.Mode = (int)Mode;
				a.Options = (int)Options;
				a.Attributes = (int)Attributes;
				a.IsDirectory = IsDirectory;
				a.Offset = offset;
				a.Length = length;
				Log("CreateFile: send request name="+appFileName+", Access="+Access.ToString()+", Share="+Share.ToString()+", Mode="+Mode.ToString()+", Attributes="+Attributes.ToString()+", Options="+Options.ToString());
				Mirror.Execute(e.Channel, "dokan.createfile", a);
			});
			w.Wait();

			// res is null on every failure, and result holds the status to report.
			if (res == null) {
				App.Log("res=null, result="+result.ToString()+", IsDirectory="+IsDirectory.ToString());
				// For a folder open refused with NotADirectory, the entry is reset to New if it
				// was being fetched, dropped from this context, and the error returned.
				if (IsDirectory) {
					if (result == DokanNet.NtStatus.NotADirectory) {
						App.Log("NotADirectory");
						// then it is a file!
						this.Cache.OpenForWrite();
						if (this.Cache.Status == CacheStatus.Getting) {
							// then we are going to exist as a file very soon
							this.Cache.Status = CacheStatus.New;
						}
						this.Cache.Close();
						this.Cache.Release();
						this.Cache = null;
						return result;
					}
				}
				if (Mode == FileMode.CreateNew && result == DokanNet.NtStatus.ObjectNameCollision) {
					App.Log("CreateNew and ObjectNameCollision");
					// then it is a file!
					this.Cache.OpenForWrite();
					if (this.Cache.Status == CacheStatus.Getting) {
						// then we are going to exist as a file very soon
						this.Cache.Status = CacheStatus.New;
					}
					this.Cache.Close();
					this.Cache.Release();
					this.Cache = null;
					return DokanNet.NtStatus.ObjectNameCollision;
				}
				// An Open with DeleteOnClose that is denied returns without touching the cache.
				if (Mode == FileMode.Open && result == DokanNet.NtStatus.AccessDenied
				&& this.Options == FileOptions.DeleteOnClose) {
					this.bCanDelete = false;
					return DokanNet.NtStatus.AccessDenied;
				}
				// Any other failure is stored as the entry's result and marked fresh, so lookups
				// can answer from the cache.
				this.Cache.OpenForWrite();
				this.Cache.CacheResult = result;
				this.Cache.SetFresh();
			} else {
				// A folder gets folder defaults and current times; the reply's attributes and
				// times are not used.
				if (res.IsDirectory) {
					App.Log("res.IsDirectory");
					this.Cache.OpenForWrite();
					this.Cache.Type = FileCacheEntry.EntryType.FOLDER;
					this.Cache.Attributes = FileAttributes.Directory;
					this.Cache.CreationTime = DokanOperationProxy.ToFileTime(DateTime.Now);
					this.Cache.LastAccessTime = DateTime.Now;
					this.Cache.LastWriteTime = DateTime.Now;
					this.Cache.Length = 0;
					this.Cache.CacheResult = DokanNet.NtStatus.Success;
					this.Cache.Exists = true;
					this.Cache.SetFresh();
				} else {
					App.Log("res.IsFile");
					this.Cache.OpenForWrite();
					this.Cache.Attributes = (FileAttributes) res.Attributes;
					if (string.IsNullOrEmpty(res.CreationTime) == false) this.Cache.CreationTime = DokanOperationProxy.ToFileTime(Node.TimeStampToUtcDateTime(res.CreationTime));
					if (string.IsNullOrEmpty(res.LastAccessTime) == false) this.Cache.LastAccessTime = Node.TimeStampToUtcDateTime(res.LastAccessTime);
					if (string.IsNullOrEmpty(res.LastWriteTime) == false) this.Cache.LastWriteTime = Node.TimeStampToLocalDateTime(res.LastWriteTime);
					this.Cache.Type = FileCacheEntry.EntryType.FILE;
					this.Cache.Length = res.Length;
					this.Cache.CacheResult = DokanNet.NtStatus.Success;
					this.Cache.Exists = true;
					this.Cache.SetFresh();
				}
				IsDirectory = res.IsDirectory;
				result = res.Result;
			}
			bool bWriteLock = false;
			// WriteData, AppendData, Delete or GenericWrite each make the handle a writer;
			// GenericRead alone does not.
			if ((Access & (DokanNet.FileAccess.WriteData | DokanNet.FileAccess.AppendData
						| DokanNet.FileAccess.Delete | DokanNet.FileAccess.GenericWrite)) != 0) {
				bWriteLock = true;
			}
			OpenForWrite = bWriteLock;
			// ObjectNameCollision counts as success here and keeps the entry; other failures drop
			// it.
			if (result != DokanNet.NtStatus.Success && result != DokanNet.NtStatus.ObjectNameCollision) {
				// create nothing
				if (this.Cache != null) {
					this.Cache.CacheResult = result;
					this.Cache.Release();
					this.Cache.Close();
					this.Cache = null;
				}
				App.LogHigh("alert result is "+result.ToString());
			} else if (bWriteLock) {
				Assert.IsNotNull(this.Cache);
				this.Cache.Lock();		// unlocked in Close
			}
			if (this.Cache != null)  this.Cache.Close();
			if (result == DokanNet.NtStatus.Success) {
				// For "\a\b.txt", the entry for folder "\a" is looked up.
				if (Mode == FileMode.Create
				 || Mode == FileMode.CreateNew
				 || Mode == FileMode.OpenOrCreate) {
					// invalidate the folder so that MOVE or RENAME operations work
					string folder = this.FileName;
					int n = folder.LastIndexOf("\\");
					if (n != -1) {
						folder = folder.Substring(0, n);
						FileCacheEntry fi = Mirror.Cache.GetFolder(folder);
						if (fi != null) {
							// in some cases the folder isFile
							fi.Invalidate();
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Only a context that attached a read cache has writes to flush.
		/// </summary>
		public void BlockingFlushWrites() {
			if (this.ReadCache != null) this.ReadCache.BlockingFlushWrites(this);
		}
	}
}
