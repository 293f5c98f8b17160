/*
 * Shares one file's fixed-size chunk cache among all ChunkyFile handles opened on it, and
 * serializes their open, read-chunk, write-chunk and close requests through a FIFO queue. Queue*
 * methods build a ChunkyFileOperation and PushOperation appends it. Execution starts only when the
 * queue goes from empty to one entry. ExecuteNextOperation hands the head to the file's Execute on
 * the "event" thread, and OpCompleted dequeues it and runs the next. State changes are guarded by
 * a monitor on the Account object. A pause counter holds execution back while GC flushes or
 * discards chunks far from open positions. Removing the last file destroys the list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text;

using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// One queued request. Only the fields its OpType needs are set: File always, Chunk for
    /// ReadChunk and WriteChunk, Offset and Length for Read.
    /// </summary>
    public class ChunkyFileOperation
    {
        public ChunkyFileOperationType OpType;
        public ChunkyFile File;
        public ChunkyFileChunk Chunk;
        public long Offset;
        public int Length;

        public override string ToString()
        {
            if (OpType == ChunkyFileOperationType.OpenFile)
            {
                return "Open file=" + File.id + ", State=" + File.State + ", ForWriting=" + File.ForWriting;
            }
            else if (OpType == ChunkyFileOperationType.CloseFile)
            {
                return "Close file=" + File.id + ", State=" + File.State;
            }
            else if (OpType == ChunkyFileOperationType.Read)
            {
                return "Read file=" + File.id + ", offset=" + Offset + ", length=" + Length;
            }
            else if (OpType == ChunkyFileOperationType.ReadChunk)
            {
                return "ReadChunk file=" + File.id + ", chunk id=" + Chunk.id + ", Index=" + Chunk.Index;
            }
            else if (OpType == ChunkyFileOperationType.WriteChunk)
            {
                return "WriteChunk file=" + File.id + ", chunk id=" + Chunk.id + ", index" + Chunk.Index;
            }
            else
                return OpType.ToString();
        }
    }

    /// <summary>
    /// public - maintains a collection of chunks and the files which use them.
    /// </summary>
    /// 

    public class ChunkList : List<ChunkyFileChunk>
    {
        /// <summary>
        /// Thread on which queued operations run. OpCompleted and ExecuteNextOperation compare
        /// Node.CurrentThreadName with this and repost themselves onto it when they differ.
        /// </summary>
        public static string ThreadName = "event";

        public string FileName;

        public Account Account;

        public List<ChunkyFile> Files;

        public int SegmentSize;

        /// <summary>
        /// Starts at -1 until set. FindChunk creates new chunks only at offsets at or beyond this
        /// size.
        /// </summary>
        public long FileSize;

        /// <summary>
        /// Open-for-writing file through which GC queues dirty-chunk writes. RemoveFile picks
        /// another open writer when this one is removed.
        /// </summary>
        ChunkyFile writer;
        /// <summary>
        /// Count of files opened for writing whose open did not end in Error. It rises in
        /// OpCompleted for OpenFile and falls when such a file's close executes.
        /// </summary>
        int nWriters;

        /// <summary>
        /// FIFO of pending requests. The head is the one executing or next to run, and it is
        /// removed only in OpCompleted or by the close rotation in ExecuteNextOperation.
        /// </summary>
        List<ChunkyFileOperation> QueuedOperations;

        /// <summary>
        /// Runs cb synchronously when already on a background thread, otherwise posts it there.
        /// </summary>
        static public void NextTick(GCallbackNoArgs cb)
        {
            if (!Node.IsBackgroundThread())
            {
                Node.OnBackgroundThread(cb);
                return;
            }

            cb();
        }

        static public bool IsStorageThread()
        {
            return true;
        }

        static public void AssertIsStorageThread()
        {
            Assert.AreEqual(true, IsStorageThread());
        }

        #region ChunkList Operations

        internal long id;

        public ChunkList()
        {
            id = Node.GetObjectID();
            Files = new List<ChunkyFile>();
            FileSize = -1;
            QueuedOperations = new List<ChunkyFileOperation>();
        }

        public void DumpChunks()
        {
            Node.Log("[ChunkList.Dump]", "DumpChunks");
            Node.Log("FileName=" + FileName, "DumpChunks");
            Node.Log("FileSize=" + FileSize, "DumpChunks");
            try
            {
                foreach (ChunkyFileChunk chunk in this)
                {
                    Node.Log("    Index=" + chunk.Index + ", RefCount=" + chunk.RefCount(0) + ", Offset=" + chunk.Offset + ", State=" + chunk.State + ", CurLength=" + chunk.CurLength + ", OrigLength=" + chunk.OrigLength + ", Dirty=" + chunk.Dirty + ", InUse=" + chunk.InUse, "DumpChunks");
                }
            }
            catch (InvalidOperationException)
            {
                // I know .. but I don't feel like creating our own list class.
                Node.Log("DumpChunks got InvalidOperationException - probably modified on another thread", "DumpChunks");
            }
        }

        // Debugging locks.
        string locker;

        /// <summary>
        /// Retries TryEnter with one-second timeouts forever, logging each miss with the caller
        /// name and line saved by the last holder. This makes a stuck lock visible in the log.
        /// Monitor is reentrant, so a locked method can call others that lock, as QueueReadChunk
        /// does with AddChunk.
        /// </summary>
        void Lock([System.Runtime.CompilerServices.CallerMemberName] string name = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            for (; ; )
            {
                {
                    // The monitor is the Account object, so every ChunkList sharing that Account
                    // contends for the same lock.
                    if (Monitor.TryEnter(Account, 1000))
                    {
                        locker = name + ":" + line;
                        return;
                    }
                }
                Debug("Couldn't lock at " + name + ":" + line + ", last locked by " + locker);
            }
        }

        void Unlock()
        {
            locker = "unlocked";
            Monitor.Exit(Account);
        }

        void LogFiles()
        {
            if (Files == null) return;

            Debug("LogFiles: " + FileName + ", nWriters=" + nWriters);
            foreach (ChunkyFile f in Files)
            {
                Debug("  File> " + f.id + ", State=" + f.State + ", ForCreate=" + f.ForCreate + ", ForWriting=" + f.ForWriting);
            }
        }

        void LogChunks()
        {
            Debug("LogChunks:");
            for (int i = 0; i < Count; i++)
            {
                ChunkyFileChunk chunk = this[i];

                Debug("  Chunk> " + (i + 1) + ", id=" + chunk.id + ", Index=" + chunk.Index + ", RefCount=" + chunk.RefCount(0) + ", State=" + chunk.State + ", Dirty=" + chunk.Dirty);
            }
        }

        void LogQueue()
        {
            int i = 0;
            Debug("LogQueue:");
            foreach (ChunkyFileOperation o in QueuedOperations)
            {
                i++;
                Debug(i + " " + o.ToString());
            }
        }

        public void AddFile(ChunkyFile file)
        {
            Lock();

            if (Files == null) Files = new List<ChunkyFile>();

            Files.Add(file);

            Debug("AddFile " + file.id + ", State=" + file.State + ", ForWriting=" + file.ForWriting);
            LogFiles();

            // Adding a file to a list already destroyed by RemoveFile is treated as an assertion
            // failure.
            if (isDead)
            {
                Assert.Fail("ChunkList is dead");
            }

            Unlock();
        }

        public void RemoveFile(ChunkyFile file)
        {
            Lock();

            // Precondition: a file may leave the list only after its close has run or its open
            // failed.
            if (file.State != ChunkyFileState.Error && file.State != ChunkyFileState.Closed)
            {
                Assert.Fail("file.State was " + file.State + " but MUST be Error or Closed");
            }

            if (writer == file) writer = null;
            Files.Remove(file);

            Debug("RemoveFile " + file.id + ", State=" + file.State + ", ForWriting=" + file.ForWriting + ", Files.Count=" + Files.Count + ", nWriters=" + nWriters);
            LogFiles();
            LogChunks();

            // When the last file leaves, the list marks itself dead and drops out of the account.
            // It then asserts that every chunk is unreferenced and clean before releasing its
            // buffer. The last writer's close is what flushes dirty chunks beforehand.
            if (Files.Count == 0)
            {
                Debug("Destroy chunklist");
                isDead = true;
                Account.ChunkLists.Remove(this);
                for (int i = 0; i < Count; i++)
                {
                    ChunkyFileChunk chunk = this[i];
                    Assert.AreEqual(0, chunk.RefCount(0));
                    Assert.AreEqual(false, chunk.Dirty, "Chunk " + chunk.Index + " is dirty. " + FileName);
                    chunk.Data.Release();
                }
                Clear();
            }
            else if (writer == null && nWriters > 0)
            {
                foreach (ChunkyFile f in Files)
                {
                    if (f.ForWriting && f.State == ChunkyFileState.Open)
                    {
                        writer = f;
                        break;
                    }
                }
            }

            Unlock();
        }

        public void AddChunk(ChunkyFileChunk chunk)
        {
            Lock();

            Add(chunk);

            Debug("AddChunk " + chunk.Index);
            LogChunks();

            Unlock();
        }

        public void RemoveChunk(ChunkyFileChunk chunk)
        {
            Lock();

            Remove(chunk);
            Debug("RemoveChunk " + chunk.Index);
            LogChunks();

            Unlock();
        }

        /// <summary>
        /// Returns the cached chunk with this index. Otherwise, when writing at or past the end of
        /// the file, it creates an empty Ready chunk. Otherwise it returns null, so existing data
        /// must be fetched with QueueReadChunk. Example: SegmentSize 65536 and FileSize 100000 give
        /// index 1 (offset 65536 &lt; 100000) null, but index 2 (offset 131072) a new chunk.
        /// </summary>
        public ChunkyFileChunk FindChunk(int index, bool forWriting)
        {
            Lock();
            foreach (ChunkyFileChunk c in this)
            {
                if (c.Index == index)
                {
                    Unlock();
                    return c;
                }
            }

            // Casting to long before multiplying keeps large index times SegmentSize products from
            // overflowing int.
            if ((((long)index * SegmentSize) >= FileSize) && forWriting)
            {
                ChunkyFileChunk chunk = new ChunkyFileChunk();
                chunk.Index = index;
                chunk.Offset = (long)index * SegmentSize;
                chunk.State = ChunkyFileChunkState.Ready;
                chunk.Data = NodeByteArrays.GetBytes(SegmentSize);
                chunk.CurLength = 0;
                chunk.OrigLength = 0;
                chunk.Dirty = false;

                Add(chunk);

                Unlock();
                return chunk;
            }

            Unlock();
            return null;
        }

        public void QueueOpen(ChunkyFile file)
        {
            ChunkyFileOperation op = new ChunkyFileOperation();
            op.OpType = ChunkyFileOperationType.OpenFile;
            op.File = file;
            PushOperation(op);
        }

        /// <summary>
        /// This function is currently not implemented - we are using ReadChunk instead.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public ChunkyFileChunk QueueRead(ChunkyFile file, long offset, int length)
        {
            ChunkyFileChunk chunk = new ChunkyFileChunk();

            Lock();


            ChunkyFileOperation op = new ChunkyFileOperation();
            op.OpType = ChunkyFileOperationType.Read;
            op.File = file;
            op.Offset = offset;
            op.Length = length;

            PushOperation(op);

            Unlock();

            return chunk;
        }

        /// <summary>
        /// The placeholder chunk is added in Reading state before the read is queued. Later
        /// FindChunk calls therefore find it instead of queuing a duplicate read.
        /// </summary>
        public ChunkyFileChunk QueueReadChunk(ChunkyFile file, int index)
        {
            ChunkyFileChunk chunk = new ChunkyFileChunk();

            Lock();

            chunk.Index = index;
            chunk.Offset = (long)index * SegmentSize;

            chunk.State = ChunkyFileChunkState.Reading;

            chunk.Data = NodeByteArrays.GetBytes(SegmentSize);

            AddChunk(chunk);

            ChunkyFileOperation op = new ChunkyFileOperation();
            op.OpType = ChunkyFileOperationType.ReadChunk;
            op.File = file;
            op.Chunk = chunk;

            PushOperation(op);

            Unlock();

            return chunk;
        }

        public void QueueWriteChunk(ChunkyFile file, ChunkyFileChunk chunk)
        {
            Debug("QueueWriteChunk file=" + file.id + ", chunk=" + chunk.id + ", index=" + chunk.Index + ", RefCount=" + chunk.RefCount(0) + ", State=" + chunk.State);

            ChunkyFileOperation op = new ChunkyFileOperation();
            op.OpType = ChunkyFileOperationType.WriteChunk;
            op.File = file;
            op.Chunk = chunk;

            PushOperation(op);
        }

        public void QueueClose(ChunkyFile file)
        {
            ChunkyFileOperation op = new ChunkyFileOperation();
            op.OpType = ChunkyFileOperationType.CloseFile;
            op.File = file;
            PushOperation(op);
        }

        /// <summary>
        /// Only the push that makes the queue one long starts execution. Later pushes wait, because
        /// each completion runs the next head.
        /// </summary>
        void PushOperation(ChunkyFileOperation op)
        {
            Lock();

            QueuedOperations.Add(op);
            int n = QueuedOperations.Count;

            Debug("Queued " + op.OpType + ", n=" + n + ", nPause=" + nPause);
            if (n == 1) ExecuteNextOperation("PushOperation");

            Unlock();
        }

        void Debug(string t)
        {
            Node.Log("ChunkList(" + id + "): " + t, "Debug");
        }
        #endregion


        bool isDead;
        bool bOpCompleted;

        /// <summary>
        /// May be called from any thread. Off the event thread, it sets a flag whose assertion
        /// catches a second completion posted before the first runs, then reposts itself.
        /// </summary>
        public void OpCompleted()
        {
            if (Node.CurrentThreadName != ThreadName)
            {
                Assert.AreEqual(false, bOpCompleted);
                bOpCompleted = true;
                Node.NextTick(ThreadName, this.OpCompleted);
                return;
            }

            bOpCompleted = false;

            Lock();
            // The head is always the operation that just completed, since only one runs at a time.
            ChunkyFileOperation op = QueuedOperations[0];

            Debug("OpCompleted " + op.ToString());

            if (op.OpType == ChunkyFileOperationType.OpenFile)
            {
                if (op.File.ForWriting)
                {
                    // An open counts as a writer unless it failed, but it becomes the active
                    // writer only if it actually reached Open.
                    if (op.File.State != ChunkyFileState.Error) nWriters++;
                    if (op.File.State == ChunkyFileState.Open)
                    {
                        writer = op.File;
                    }
                }
                Debug("nWriters=" + nWriters);
            }

            QueuedOperations.RemoveAt(0);

            ExecuteNextOperation("OpCompleted");
            Unlock();
        }

        /// <summary>
        /// Set while an onNextTick is posted, so requests from other threads post at most one at a
        /// time.
        /// </summary>
        bool bExecuteNextOperation;

        void onNextTick()
        {
            // If we are currently executing an operation, just return - when the operation completes it will
            // call this itself, and we don't want to do it twice.
            if (opCurrent != null) return;
            ExecuteNextOperation("nexttick");
        }

        string q;

        /// <summary>
        /// Head last handed to File.Execute, or null once the queue has drained. Resume uses it to
        /// avoid starting the same operation twice.
        /// </summary>
        ChunkyFileOperation opCurrent;

        void ExecuteNextOperation(string caller)
        {
            Lock();

            // Off the event thread, it only posts itself, and only when not paused and no post is
            // already pending.
            if (Node.CurrentThreadName != ThreadName)
            {
                if (nPause == 0)
                {
                    // Keep calling back on the event thread until there are no operations to execute.

                    if (!bExecuteNextOperation)
                    {
                        q = caller;
                        bExecuteNextOperation = true;
                        Node.NextTick(ThreadName, this.onNextTick);
                    }
                }
                Unlock();
                return;
            }

            bExecuteNextOperation = false;

            // Execute the head on the event thread and return.
            // When the operation completes it calls OpCompleted which reschedules us to call ExecuteNextOperation.
            if (nPause != 0)
            {
                Debug("ExecuteNextOperation nPause=" + nPause + ", QueuedOperations.Count=" + QueuedOperations.Count);
                Unlock();
                return;
            }

            // An empty queue clears the current operation and runs GC to trim the cache while
            // idle.
            if (QueuedOperations.Count == 0)
            {
                Debug("ExecuteNextOperation nPause=" + nPause + ", QueuedOperations.Count=" + QueuedOperations.Count);
                opCurrent = null;
                GC();
                Unlock();
                return;
            }

            ChunkyFileOperation op = QueuedOperations[0];

            opCurrent = op;

            Debug("Execute " + op + " from " + caller + ", QueuedOperations.Count=" + QueuedOperations.Count);

            if (op.OpType == ChunkyFileOperationType.CloseFile)
            {
                Assert.AreEqual(ChunkyFileState.PendingClose, op.File.State);

                if (op.File.ForWriting)
                {
                    // Only the last writer's close flushes. Earlier writers just decrement
                    // nWriters below.
                    if (nWriters == 1)
                    {
                        // This is the last writer, so make sure that all chunks we have are
                        // flushed to disk.  This needs to be done before we write the file close
                        // operation.

                        Debug("make sure all dirty chunks are written");
                        LogChunks();
                        bool bReady = true;
                        for (int i = 0; i < Count; i++)
                        {
                            ChunkyFileChunk chunk = this[i];
                            if (chunk.Dirty)
                            {
                                bReady = false;

                                // must be in use if dirty
                                chunk.RefCount(1);
                                // QueueWriteChunk appends behind the close at the head. Because
                                // the queue is longer than one, nothing starts yet.
                                QueueWriteChunk(op.File, chunk);
                            }
                        }

                        if (!bReady)
                        {
                            Debug("some chunks need to be written");
                            // Move the operation to the end of the list so we get it again after those writes complete.
                            QueuedOperations.Add(op);
                            QueuedOperations.RemoveAt(0);
                            LogQueue();

                            ExecuteNextOperation("ExecuteNextOperation488");
                            Unlock();
                            return;

                        }

                    }

                    // Reached only when the close will actually proceed, so a rotated close is not
                    // counted twice.
                    nWriters--;
                    Debug("nWriters after close=" + nWriters);
                }

                op.File.State = ChunkyFileState.Closing;
            }

            if (op.OpType == ChunkyFileOperationType.OpenFile)
            {
                // A create-open fails with "errOpened" if any other handle is in Files, whatever
                // that handle's state.
                if (op.File.ForCreate)
                {

                    // We can't open a file ForCreate if there is anything else open to it.
                    foreach (ChunkyFile f in Files)
                    {
                        if (f == op.File) continue;

                        Debug("Error - Can't open ForCreate since this is open: " + f.id + ", State=" + f.State + ", ForCreate=" + f.ForCreate + ", ForWriting=" + f.ForWriting);
                        LogFiles();
                        LogChunks();
                        LogQueue();
                        op.File.FailOpen("errOpened");
                        Unlock();
                        return;
                    }

                }

            }


            LogFiles();
            LogChunks();
            // File.Execute performs the operation. The queue advances only when OpCompleted is
            // later called for it.
            op.File.Execute(op);

            Unlock();
            return;
        }

        /// <summary>
        /// Frees unreferenced chunks more than four segments from every open file's position.
        /// Example: SegmentSize 65536 and CurPosition 1,000,000 keep offsets 737,856 to 1,262,144.
        /// Dirty chunks outside every window are queued for writing instead of freed. Returns true
        /// if any unreferenced chunk fell outside all windows.
        /// </summary>
        public bool GC()
        {
            bool bFully = false;
            Lock();

            // Pausing stops the write pushes below from starting execution in the middle of this
            // scan. Resume restarts the queue afterwards.
            Pause();

            // Clear out any unused chunks
            for (int i = 0; i < Count; i++)
            {
                ChunkyFileChunk chunk = this[i];
                if (chunk.RefCount(0) == 0)
                {
                    chunk.InUse = false;

                    // Only keep chunks if they are close to what someone has open.
                    foreach (ChunkyFile f in Files)
                    {
                        if (f.State == ChunkyFileState.Open)
                        {
                            if (chunk.Offset >= (f.CurPosition - (SegmentSize * 4)) &&
                                chunk.Offset <= (f.CurPosition + (SegmentSize * 4)))
                            {
                                chunk.InUse = true;
                            }
                        }
                    }

                    if (!chunk.InUse)
                    {
                        bFully = true;
                        if (chunk.Dirty)
                        {
                            chunk.RefCount(1);
                            QueueWriteChunk(writer, chunk);
                        }
                        else
                        {
                            DiscardChunk(chunk);
                            // Removing the chunk shifts later entries down, so the index is
                            // stepped back to avoid skipping one.
                            i--;
                        }
                    }
                }
                else
                {
                    chunk.InUse = true;
                }
            }
            Resume();
            Unlock();

            return bFully;
        }

        private void DiscardChunk(ChunkyFileChunk chunk)
        {
            Lock();
            chunk.Data.Release();
            Assert.AreEqual(0, chunk.Data.ReferenceCount);
            chunk.Data = null;
            RemoveChunk(chunk);
            Unlock();
        }
        int nPause = 0;

        /// <summary>
        /// Pauses nest. Execution resumes only after an equal number of Resume calls.
        /// </summary>
        public void Pause()
        {
            Lock();
            nPause++;
            Unlock();
        }

        /// <summary>
        /// When the count reaches zero, the queue is restarted only if its head is not already
        /// executing.
        /// </summary>
        public void Resume()
        {
            Lock();
            --nPause;
            if (nPause == 0)
            {

                if (QueuedOperations.Count > 0)
                {
                    if (QueuedOperations[0] != opCurrent)
                    {
                        ExecuteNextOperation("Resume");
                    }
                }
            }

            Unlock();
        }
    }

}
