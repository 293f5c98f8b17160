/*
 * Wraps a file in an operation queue so that opens, reads, writes, size and attribute queries and
 * closes run one at a time on a background worker, in the order they were requested. Each public
 * request fills an args object, enqueues a do handler and calls Schedule. A handler sets busy and
 * does its I/O. It then either finishes with OpComplete, or hands off to a callback step that runs
 * on the next tick, calls the user callback and then OpComplete, which lets the next operation
 * start. The file is opened lazily by the first handler that needs it. Pooled NodeByteArray
 * buffers carry the read and write data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NodeNet
{
	public class NodeFileReadBytesArgs
	{
		public long Offset;
		public int Count;
		public byte[] Buffer;
		public NodeFileReadBytesCallback Callback;

		/// <summary>
		/// Pooled buffer behind Buffer; it is released right after the read callback returns.
		/// </summary>
		internal NodeByteArray b;
	}

	public class NodeFileGetSizeArgs
	{
		public long Size;
		public NodeFileGetSizeCallback Callback;
	}

	public class NodeFileGetAttributesArgs
	{
		public string FileName;
		/// <summary>
		/// 0 on success, 1 when the file or directory is not found, 2 for any other failure.
		/// </summary>
		public int Error;
		public System.IO.FileAttributes Attributes;
		public NodeFileGetAttributesCallback Callback;

		public bool IsDirectory()
		{
			if ((this.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
			{
				return true;
			}
			return false;
		}
	}

	public class NodeFileWriteBytesArgs
	{
		public long Position;
		public NodeByteArray Chunk;
		public int Count;
		/// <summary>
		/// Bytes written, or -1 when the file could not be opened or the write threw.
		/// </summary>
		public int Written;
		public NodeFileWriteBytesCallback Callback;
	}

	public class NodeFileClosedArgs
	{
		public NodeFile File;
		public NodeFileClosedCallback Callback;
	}

	public class NodeFile
	{
		private static int nFiles;
		/// <summary>
		/// Operations not yet started; an operation leaves this queue when it is dequeued to run.
		/// </summary>
		private System.Collections.Concurrent.ConcurrentQueue<CallbackUser> pending = new System.Collections.Concurrent.ConcurrentQueue<CallbackUser>();
		/// <summary>
		/// Set while an operation runs, including while its callback waits on the next tick;
		/// Schedule starts nothing while it is set.
		/// </summary>
		private volatile bool busy;
		public string FileName;
		public bool CanRead;
		public bool CanWrite;
		public long Offset;
		private System.IO.FileStream fs;
		private System.IO.BinaryWriter bw;
		private System.IO.BinaryReader br;
		/// <summary>
		/// Keeps processPending from being queued on the background more than once at a time.
		/// </summary>
		private bool isScheduled;
		private bool overwriteExistingFile;
		/// <summary>
		/// Lets update mode create a missing file only on the first open.
		/// </summary>
		private bool firstOpen = true;
		/// <summary>
		/// Id of the active leak-warning timer, or zero when no timer is set.
		/// </summary>
		private long timerID;
		private string openStack;
		private bool autoClose;
		private long fileID;

		public NodeFile()
		{
			this.fileID = Node.GetObjectID();
			this.firstOpen = true;
			this.autoClose = false;
			this.busy = false;
		}

		private void DisableTimer()
		{
			if (this.timerID <= 0)
			{
				return;
			}
			// nFiles counts files with an active warning timer, so it drops only when a timer is
			// actually cleared.
			NodeFile.nFiles--;
			Node.ClearTimeout(this.timerID);
			this.timerID = 0;
		}

		private void doClose(object _e)
		{
			NodeFileClosedArgs nodeFileClosedArg = (NodeFileClosedArgs)_e;
			// Any operations still queued were requested after Close; each is logged by handler
			// name before the empty-queue assertion.
			if (this.pending.Count != 0)
			{
				int index = 0;
				IEnumerator<CallbackUser> enumerator = this.pending.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						GCallback callback = (GCallback)enumerator.Current.Callback;
						Node.Log(string.Concat("  doClose has pending:", index.ToString(), ": ", callback.Method.DeclaringType.Name, "::", callback.Method.Name), "doClose", 301);
						index++;
					}
				}
				finally
				{
					enumerator.Dispose();
				}
			}
			NodeNet.Assert.AreEqual(0, this.pending.Count, this.openStack);
			// The writer and reader are closed before the stream they wrap.
			if (this.bw != null)
			{
				this.bw.Close();
				this.bw = null;
			}
			if (this.br != null)
			{
				this.br.Close();
				this.br = null;
			}
			if (this.fs != null)
			{
				this.fs.Close();
				this.fs = null;
			}
			// With a callback, completion waits for callCloseCallback on the next tick; without
			// one, the queue moves on at once.
			if (nodeFileClosedArg.Callback != null)
			{
				Node.NextTick(new GCallback(this.callCloseCallback), nodeFileClosedArg);
				return;
			}
			this.OpComplete();
		}

		private void doGetAttributes(object _e)
		{
			NodeFileGetAttributesArgs nodeFileGetAttribut = (NodeFileGetAttributesArgs)_e;
			try
			{
				nodeFileGetAttribut.Attributes = System.IO.File.GetAttributes(nodeFileGetAttribut.FileName);
			}
			catch (FileNotFoundException)
			{
				nodeFileGetAttribut.Error = 1;
			}
			catch (DirectoryNotFoundException)
			{
				nodeFileGetAttribut.Error = 1;
			}
			catch (Exception)
			{
				nodeFileGetAttribut.Error = 2;
			}
			Node.NextTick(new GCallback(this.callGetAttributesCallback), nodeFileGetAttribut);
		}

		private void doGetSize(object _e)
		{
			NodeFileGetSizeArgs nodeFileGetSizeArg = (NodeFileGetSizeArgs)_e;
			if (!this.open())
			{
				// Size stays -1 when the file cannot be opened.
				nodeFileGetSizeArg.Size = -1;
			}
			else
			{
				nodeFileGetSizeArg.Size = this.fs.Length;
			}
			Node.NextTick(new GCallback(this.callGetSizeCallback), nodeFileGetSizeArg);
		}

		private void doRead(object _e)
		{
			NodeFileReadBytesArgs nodeFileReadBytesArg = (NodeFileReadBytesArgs)_e;
			NodeByteArray bytes = null;
			if (this.open())
			{
				try
				{
					// Seeks to the offset captured when the read was queued, not to the current
					// Offset field.
					this.fs.Seek(nodeFileReadBytesArg.Offset, System.IO.SeekOrigin.Begin);
					// The pooled buffer is rounded up and may be longer than Count. The number of
					// bytes actually read replaces Count.
					bytes = NodeByteArrays.GetBytes(nodeFileReadBytesArg.Count);
					nodeFileReadBytesArg.b = bytes;
					nodeFileReadBytesArg.Buffer = bytes.Buffer;
					nodeFileReadBytesArg.Count = this.br.Read(nodeFileReadBytesArg.Buffer, 0, nodeFileReadBytesArg.Count);
				}
				catch (Exception exception)
				{
					this.Log(string.Concat("doRead exception ", exception.ToString()));
				}
			}
			else
			{
				// On failure Count keeps the requested value, and Buffer stays null if the file
				// never opened. The callback runs either way.
				this.Log("doRead failed");
			}
			Node.NextTick(new GCallback(this.callReadCallback), nodeFileReadBytesArg);
		}

		private void doWrite(object _e)
		{
			NodeFileWriteBytesArgs nodeFileWriteBytesArg = (NodeFileWriteBytesArgs)_e;
			if (this.open())
			{
				try
				{
					this.fs.Seek(nodeFileWriteBytesArg.Position, System.IO.SeekOrigin.Begin);
					// A zero count, as queued by OpenForWrite, only opens or creates the file and
					// seeks.
					if (nodeFileWriteBytesArg.Count > 0)
					{
						this.bw.Write(nodeFileWriteBytesArg.Chunk.Buffer, 0, nodeFileWriteBytesArg.Count);
					}
					nodeFileWriteBytesArg.Written = nodeFileWriteBytesArg.Count;
				}
				catch (Exception exception)
				{
					this.Log(string.Concat("doWrite exception ", exception.ToString()));
					nodeFileWriteBytesArg.Written = -1;
				}
			}
			else
			{
				this.Log("doWrite - error");
				nodeFileWriteBytesArg.Written = -1;
			}
			// The chunk is released whether or not the write succeeded, because its data was
			// copied in at request time.
			if (nodeFileWriteBytesArg.Chunk != null)
			{
				nodeFileWriteBytesArg.Chunk.Release();
			}
			if (nodeFileWriteBytesArg.Callback != null)
			{
				Node.NextTick(new GCallback(this.callWriteCallback), nodeFileWriteBytesArg);
				return;
			}
			this.OpComplete();
		}

		private void callCloseCallback(object _e)
		{
			NodeFileClosedArgs nodeFileClosedArg = (NodeFileClosedArgs)_e;
			nodeFileClosedArg.Callback(nodeFileClosedArg);
			this.OpComplete();
		}

		private void callGetAttributesCallback(object _e)
		{
			NodeFileGetAttributesArgs nodeFileGetAttribut = (NodeFileGetAttributesArgs)_e;
			nodeFileGetAttribut.Callback(nodeFileGetAttribut);
			this.OpComplete();
		}

		private void callGetSizeCallback(object _e)
		{
			NodeFileGetSizeArgs nodeFileGetSizeArg = (NodeFileGetSizeArgs)_e;
			nodeFileGetSizeArg.Callback(nodeFileGetSizeArg);
			this.OpComplete();
		}

		private void callReadCallback(object _e)
		{
			NodeFileReadBytesArgs nodeFileReadBytesArg = (NodeFileReadBytesArgs)_e;
			nodeFileReadBytesArg.Callback(nodeFileReadBytesArg);
			// The buffer goes back to the pool after the callback returns, so a callback that
			// keeps the data must copy it out.
			if (nodeFileReadBytesArg.b != null)
			{
				nodeFileReadBytesArg.b.Release();
				nodeFileReadBytesArg.b = null;
			}
			this.OpComplete();
		}

		private void callWriteCallback(object _e)
		{
			NodeFileWriteBytesArgs nodeFileWriteBytesArg = (NodeFileWriteBytesArgs)_e;
			nodeFileWriteBytesArg.Callback(nodeFileWriteBytesArg);
			this.OpComplete();
		}

		public void Close(NodeFileClosedCallback onClosed = null)
		{
			NodeFileClosedArgs nodeFileClosedArg = new NodeFileClosedArgs()
			{
				File = this,
				Callback = onClosed
			};
			// The timer is cleared when Close is requested, not when the close runs.
			this.DisableTimer();
			this.AddOp(new GCallback(this.doClose), nodeFileClosedArg);
		}

		private void EnableTimer()
		{
			// Leak-warning timers exist only in debug runs.
			if (!Node.IsDebug)
			{
				return;
			}
			NodeFile.nFiles++;
			// Clears any earlier timer, so opening again does not leave two timers running.
			this.DisableTimer();
			if (this.autoClose)
			{
				return;
			}
			// After 60 seconds, onTimeout logs the stack of the open call if the stream is still
			// open.
			this.timerID = Node.SetTimeout(60000, new GCallbackNoArgs(this.onTimeout));
			this.openStack = Environment.StackTrace;
		}

		private void AddOp(GCallback cb, object p)
		{
			this.pending.Enqueue(new CallbackUser(cb, p));
			this.Schedule();
		}

		public static void GetSize(string fileName, NodeFileGetSizeCallback cb)
		{
			NodeFile nodeFile = new NodeFile();
			// Open, size and close are queued in that order on one instance. The size is therefore
			// read, and its callback run, before the close starts.
			nodeFile.OpenForRead(fileName);
			nodeFile.GetSize(cb);
			nodeFile.Close(null);
		}

		public void GetSize(NodeFileGetSizeCallback cb)
		{
			NodeFileGetSizeArgs nodeFileGetSizeArg = new NodeFileGetSizeArgs()
			{
				Size = -1,
				Callback = cb
			};
			this.AddOp(new GCallback(this.doGetSize), nodeFileGetSizeArg);
		}

		public static string GetFileName(string path)
		{
			if (path == null)
			{
				return null;
			}
			// Both separators are treated as '/', so 'dir\sub/name.txt' gives 'name.txt'. A path
			// ending in a separator gives an empty string.
			path = path.Replace('\\', '/');
			int num = path.LastIndexOf('/');
			if (num == -1)
			{
				return path;
			}
			return path.Substring(num + 1);
		}

		public void GetAttributes(string fileName, NodeFileGetAttributesCallback cb)
		{
			NodeFileGetAttributesArgs nodeFileGetAttribut = new NodeFileGetAttributesArgs()
			{
				FileName = fileName,
				Callback = cb,
				Error = 0
			};
			this.AddOp(new GCallback(this.doGetAttributes), nodeFileGetAttribut);
		}

		public bool HasPending()
		{
			if (this.pending.Count == 0)
			{
				return false;
			}
			return true;
		}

		public void Log(string t)
		{
			Node.Log(string.Concat("NodeFile(", this.fileID, "|", NodeFile.nFiles, "): ", t), "Log", 652);
		}

		private void onTimeout()
		{
			if (this.fs != null)
			{
				this.Log(string.Concat("'", this.FileName, "' is still open at ", this.openStack));
				// Rearms itself every 60 seconds for as long as the stream stays open.
				this.timerID = Node.SetTimeout(60000, new GCallbackNoArgs(this.onTimeout));
			}
		}

		public void OpenForRead(string fileName)
		{
			// Only records the name and mode; the file is opened by the first queued operation
			// that needs it.
			this.FileName = NodeFile.ResolveFileName(fileName);
			this.CanRead = true;
			this.CanWrite = false;
			this.EnableTimer();
		}

		public void OpenForUpdate(string fileName)
		{
			this.FileName = NodeFile.ResolveFileName(fileName);
			this.CanRead = true;
			this.CanWrite = true;
			this.EnableTimer();
		}

		public void OpenForWrite(string fileName, bool overwriteExistingFile)
		{
			this.overwriteExistingFile = overwriteExistingFile;
			this.FileName = NodeFile.ResolveFileName(fileName);
			this.CanRead = false;
			this.CanWrite = true;
			this.EnableTimer();
			// Queues a zero-length write at position 0, so the file is created, or the open
			// refused, as the first queued operation.
			NodeFileWriteBytesArgs nodeFileWriteBytesArg = new NodeFileWriteBytesArgs()
			{
				Position = 0,
				Chunk = null,
				Count = 0,
				Written = -1
			};
			this.AddOp(new GCallback(this.doWrite), nodeFileWriteBytesArg);
		}

		private void OpComplete()
		{
			this.busy = false;
			this.Schedule();
		}

		private bool open()
		{
			bool flag;
			// Chooses by the CanRead and CanWrite pair. An open stream is reused, read-only opens
			// an existing file for reading, read-write opens for update, write-only creates the
			// file, and neither flag set is an assertion.
			if (this.fs != null)
			{
				flag = true;
			}
			else if (this.CanRead && !this.CanWrite)
			{
				try
				{
					this.fs = new System.IO.FileStream(this.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
					this.br = new System.IO.BinaryReader(this.fs, Encoding.UTF8);
					flag = true;
				}
				catch (SystemException systemException)
				{
					this.Log(systemException.ToString());
					this.DisableTimer();
					flag = false;
				}
			}
			else if (this.CanRead || !this.CanWrite)
			{
				if (this.CanRead && this.CanWrite)
				{
					try
					{
						if (this.firstOpen)
						{
							// Update mode creates a missing file only on the first open; later
							// opens require the file to exist.
							if (!System.IO.File.Exists(this.FileName))
							{
								this.fs = new System.IO.FileStream(this.FileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
							}
							this.firstOpen = false;
						}
						if (this.fs == null)
						{
							this.fs = new System.IO.FileStream(this.FileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
						}
						this.bw = new System.IO.BinaryWriter(this.fs);
						this.br = new System.IO.BinaryReader(this.fs, Encoding.UTF8);
						flag = true;
					}
					catch (SystemException systemException2)
					{
						SystemException systemException1 = systemException2;
						this.DisableTimer();
						this.Log(systemException1.ToString());
						flag = false;
					}
				}
				else
				{
					NodeNet.Assert.Fail();
					flag = true;
				}
			}
			else
			{
				// Write-only mode refuses an existing file unless overwriting was requested.
				if (!this.overwriteExistingFile && System.IO.File.Exists(this.FileName))
				{
					this.DisableTimer();
					flag = false;
					return flag;
				}
				// From here on the instance counts as read-write, so a later open with no stream
				// goes through the update branch.
				this.CanRead = true;
				try
				{
					// FileMode.Create truncates any existing file, and only a writer is attached
					// in this branch.
					this.fs = new System.IO.FileStream(this.FileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
					this.bw = new System.IO.BinaryWriter(this.fs);
					flag = true;
				}
				catch (SystemException systemException3)
				{
					SystemException systemException4 = systemException3;
					this.DisableTimer();
					this.Log(systemException4.ToString());
					flag = false;
				}
			}
			return flag;
		}

		public void ReadBytes(int count, NodeFileReadBytesCallback cb)
		{
			NodeFileReadBytesArgs nodeFileReadBytesArg = new NodeFileReadBytesArgs()
			{
				Offset = this.Offset,
				Count = count,
				Callback = cb
			};
			// Offset advances by the requested count at queue time, so back-to-back reads cover
			// consecutive ranges even if a read returns fewer bytes.
			this.Offset += count;
			this.AddOp(new GCallback(this.doRead), nodeFileReadBytesArg);
		}

		private void Schedule()
		{
			if (this.busy)
			{
				return;
			}
			// Only one processPending is queued at a time; while busy is set, OpComplete will call
			// Schedule again.
			if (this.pending.Count != 0)
			{
				if (!this.isScheduled)
				{
					this.isScheduled = true;
					Node.QueueBackground(new GCallbackNoArgs(this.processPending));
					return;
				}
			}
			else if (this.autoClose)
			{
				this.doClose(null);
			}
		}

		private void processPending()
		{
			if (this.busy)
			{
				this.isScheduled = false;
				return;
			}
			// Runs at most the operations queued when it started. Items added meanwhile are picked
			// up by the Schedule call at the end.
			int count = this.pending.Count;
			while (count != 0)
			{
				CallbackUser callbackUser = null;
				if (this.pending.TryDequeue(out callbackUser))
				{
					this.busy = true;
					callbackUser.Invoke();
					// If busy is still set, the operation's completion is waiting on a next-tick
					// callback. This pass stops, and OpComplete resumes the queue.
					if (this.busy)
					{
						this.isScheduled = false;
						return;
					}
				}
				else
				{
					NodeNet.Assert.Fail("TryDequeue failed");
				}
				count--;
			}
			this.isScheduled = false;
			this.Schedule();
		}

		public void SeekFromCurrent(long offset)
		{
			// Seeks only move the offset that the next queued read or write captures; operations
			// already queued are unaffected.
			this.Offset += offset;
		}

		public void SeekFromStart(long offset)
		{
			this.Offset = offset;
		}

		public static string ResolveFileName(string fileName)
		{
			if (fileName == null)
			{
				return null;
			}
			fileName = fileName.Replace('/', System.IO.Path.DirectorySeparatorChar);
			fileName = fileName.Replace('\\', System.IO.Path.DirectorySeparatorChar);
			// A leading '~' plus separator is replaced by the home directory. That is HOMEDRIVE
			// and HOMEPATH on platforms other than Unix and Mac, and HOME on those two.
			if (fileName.StartsWith(string.Concat("~", System.IO.Path.DirectorySeparatorChar)))
			{
				if (Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.MacOSX)
				{
					fileName = System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%"), fileName.Substring(2));
				}
				else
				{
					fileName = System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), fileName.Substring(2));
				}
			}
			if (fileName.Contains("%"))
			{
				// Each variable is matched only by its lower-cased name, so '%temp%' expands while
				// '%TEMP%' is left as is.
				foreach (System.Collections.DictionaryEntry environmentVariable in Environment.GetEnvironmentVariables())
				{
					fileName = fileName.Replace(string.Concat("%", ((string)environmentVariable.Key).ToLower(), "%"), (string)environmentVariable.Value);
				}
			}
			return fileName;
		}

		public void WriteBytes(byte[] buffer, int offset = 0, int count = -1, NodeFileWriteBytesCallback cb = null)
		{
			// A count of -1 means the whole buffer from offset. The data is copied into a pooled
			// chunk now, so the caller may reuse its buffer right away.
			if (count == -1)
			{
				count = buffer.Length;
			}
			NodeFileWriteBytesArgs nodeFileWriteBytesArg = new NodeFileWriteBytesArgs()
			{
				Position = this.Offset,
				Chunk = NodeByteArrays.GetBytes(buffer, offset, count),
				Count = count,
				Written = -1,
				Callback = cb
			};
			this.Offset += count;
			this.AddOp(new GCallback(this.doWrite), nodeFileWriteBytesArg);
		}

		public void WriteString(string s, NodeFileWriteBytesCallback cb = null)
		{
			// The UTF-8 byte count, not the character count, sizes the chunk and advances Offset.
			int byteCount = Encoding.UTF8.GetByteCount(s);
			NodeFileWriteBytesArgs nodeFileWriteBytesArg = new NodeFileWriteBytesArgs()
			{
				Position = this.Offset,
				Chunk = NodeByteArrays.GetBytes(byteCount)
			};
			Encoding.UTF8.GetBytes(s, 0, s.Length, nodeFileWriteBytesArg.Chunk.Buffer, 0);
			nodeFileWriteBytesArg.Count = byteCount;
			nodeFileWriteBytesArg.Written = -1;
			nodeFileWriteBytesArg.Callback = cb;
			this.Offset += byteCount;
			this.AddOp(new GCallback(this.doWrite), nodeFileWriteBytesArg);
		}

		public static void WriteAllText(string fileName, string content)
		{
			// Writes synchronously, outside the operation queue.
			System.IO.File.WriteAllText(NodeFile.ResolveFileName(fileName), content);
		}
	}
}
