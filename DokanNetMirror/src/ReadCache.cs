/*
 * Caches file contents in fixed-size chunks for a Dokan mirror drive, and buffers small sequential
 * writes before they are sent over an ApiChannel. ReadCache keeps one ReadCacheFile per normalized
 * upper-case name, and each lookup discards entries that have no open references. A read locks the
 * ReadCacheFile, loads missing chunks through MegaChunk promises, copies them out, and then
 * overlays any bytes still waiting in the write buffer. Writes go through BufferWrite, whose
 * return code tells the caller whether to flush with BlockingFlushWrites or to write directly with
 * BlockingReallyWriteFile. Flushing or releasing buffered data drops the file's whole read cache,
 * so later reads fetch fresh data.
 */
#define EnableLogging

using DokanNet;
using NodeNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using PriviTro;

namespace DokanNetMirror {
    /// <summary>
    /// Registry of cached files. Every method normalizes the name with ToUpper and then
    /// App.FixFileName, so names are compared after upper-casing.
    /// </summary>
    public class ReadCache {
        public List<ReadCacheFile> Files;
        /// <summary>
        /// Static, yet assigned only in the constructor, so a ReadCache must be constructed before
        /// GetChunkAt is used; with ChunkSize still 0 its integer division throws.
        /// </summary>
        public static int ChunkSize;

        public ReadCache() {
            Files = new List<ReadCacheFile>();
            ChunkSize = 65536;      // 64k (tune for best performance)
        }

        /// <summary>
        /// Maps a file offset to its chunk index by integer division. With 64k chunks, offset
        /// 200000 gives 3, because chunk 3 covers 196608 to 262143.
        /// </summary>
        public static int GetChunkAt(long offset) {
            return ((int)(offset / ChunkSize));
        }

        /// <summary>
        /// Inverse of GetChunkAt: index 3 gives 196608, the first byte of that chunk.
        /// </summary>
        public static long GetChunkOffset(long index) {
            return (index * ChunkSize);
        }

        /// <summary>
        /// Destroys and removes the first entry whose normalized name matches, even if its refCount
        /// is above zero; an unknown name does nothing.
        /// </summary>
        public void Remove(string fileName) {
            fileName = App.FixFileName(fileName.ToUpper());
            App.Log("ReadCache.Remove " + fileName);
            lock (Files) {
                for (int i = 0; i < Files.Count; i++) {
                    ReadCacheFile rcf = Files[i];
                    App.Log("  " + rcf.FileName);
                    if (rcf.FileName == fileName) {
                        App.Log("  removed " + (i.ToString()) + "/" + Files.Count.ToString());
                        rcf.Destroy();
                        Files.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the entry for the name or null. As a side effect it prunes: every other entry
        /// whose refCount is zero is destroyed and removed, so only the requested file and files
        /// with open contexts stay cached.
        /// </summary>
        public ReadCacheFile Find(string fileName) {
            fileName = App.FixFileName(fileName.ToUpper());
            App.Log("ReadCache.Find " + fileName);
            lock (Files) {
                for (int i=0; i<Files.Count; i++) {
                    ReadCacheFile rcf = Files[i];
                    App.Log(rcf.FileName);
                    // The requested file is kept even at refCount zero, so reopening it reuses its
                    // chunks.
                    if (rcf.refCount == 0) {
                        if (rcf.FileName != fileName) {
                            rcf.Destroy();
                            Files.RemoveAt(i);
                            // Stepping back keeps the loop from skipping the element that shifts
                            // into slot i after RemoveAt.
                            i--;
                        }
                    }
                }
                foreach (ReadCacheFile rcf in Files) {
                    if (rcf.FileName == fileName) {
                        return rcf;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Find-or-create. The lock on Files is reentrant, so Find's own lock on the same list does
        /// not block, and the lookup and the Add happen as one step for other threads.
        /// </summary>
        public ReadCacheFile Get(string fileName) {
            fileName = App.FixFileName(fileName.ToUpper());
            App.Log("ReadCache.Get " + fileName);
            lock (Files) {
                ReadCacheFile rcf = Find(fileName);
                if (rcf == null) {
                    App.Log("Get creating " + fileName);
                    rcf = new ReadCacheFile();
                    rcf.FileName = fileName;
                    Files.Add(rcf);
                }
                return rcf;
            }
        }
    }

    /// <summary>
    /// One contiguous run of pending write bytes starting at Offset; an Offset of -1 marks a buffer
    /// kept for reuse but holding no data.
    /// </summary>
    public class FileWriteBuffer {
        public NodeByteArray Buffer;
        public long Offset;
        public bool Flushed;

        /// <summary>
        /// Bytes appended so far, taken from the append position, not the capacity of Data.
        /// </summary>
        public int Length {
            get {
                return(Buffer.Position);
            }
        }

        /// <summary>
        /// The whole backing array, which can be longer than Length, so copies must be bounded by
        /// Length.
        /// </summary>
        public byte[] Data {
            get {
                return(Buffer.Buffer);
            }
        }

        public void Release() {
            Buffer.Release();
        }

    } // class FileWriteBuffer
    
    /// <summary>
    /// Per-file cache holding a list of MegaChunks of loaded chunks plus one write buffer. Methods
    /// with a leading underscore expect the caller to already hold the Monitor on this object, and
    /// their public wrappers take it.
    /// </summary>
    public class ReadCacheFile {

        public string FileName;
        public List<MegaChunk> MegaChunks;
        public int refCount;            // Count of open file contexts, used for pruning extra cache.

        /// <summary>
        /// Each GetMegaChunk stamps the chunk with the next value, so the smallest Used marks the
        /// least recently touched MegaChunk for PruneChunks.
        /// </summary>
        private long nextUsed;          // Use counter to mark last use for pruning

        public bool EnablePreloading;
        /// <summary>
        /// PruneChunks starts evicting once the file holds this many MegaChunks.
        /// </summary>
        static private int MaxChunks = 16;
        /// <summary>
        /// IDs are handed out from 8000 upward and appear only in log text.
        /// </summary>
        static private int nextID = 8000;

        private int id;

        public FileWriteBuffer WriteBuffer;

        /// <summary>
        /// Status of the latest write reply, set by BlockingReallyWriteFile's input handler, or to
        /// InternalError when a flush throws.
        /// </summary>
        public NtStatus BufferedWriteResult;

        private bool bufferWrites;
        /// <summary>
        /// Set while BlockingFlushWrites is sending, so a nested flush on the same thread trips the
        /// Assert instead of resending.
        /// </summary>
        private bool bWriting;

        public ReadCacheFile() {
            bufferWrites = true;
            id = nextID++;
            EnablePreloading = false;
            nextUsed = 0;
            MegaChunks = new List<MegaChunk>();
            refCount = 0;
        }

        /// <summary>
        /// Monitor locks are reentrant, so a thread holding this lock can call public methods such
        /// as Invalidate or ReleaseWriteBuffer without deadlocking; every Enter needs a matching
        /// Unlock on the same thread.
        /// </summary>
        private void Lock() {
            Monitor.Enter(this);
        }

        private void Unlock() {
            Monitor.Exit(this);
        }

        // 0 if the data is now buffered.
        // 1 if the data is appended to the buffer.
        // 2 if the write is non-contiguous or doesn't fit, and the buffer needs flushing.
        // 3 if the data is not buffered and must be written directly.
        public int BufferWrite(long offset, byte[] data, int length) {
            Lock();
            int rt = _BufferWrite(offset, data, length);
            Unlock();
            return (rt);
        }

        /// <summary>
        /// Example: with no buffer, 100 bytes at offset 0 create one (0); 50 bytes at 100 append
        /// (1); a write at 500 does not start at 0+150 and returns 2 without touching the buffer; a
        /// write of at least Mirror.WriteBufferSize with no pending data returns 3.
        /// </summary>
        private int _BufferWrite(long offset, byte[] data, int length) {
            if (!bufferWrites) {
                return (3);
            }
            if (WriteBuffer == null) {
                // Current tests write large blocks at a time.
                // Just send them, which is probably faster than copying.
                if (length >= Mirror.WriteBufferSize) {
                    return(3);
                } else {
                    WriteBuffer = new FileWriteBuffer();
                    WriteBuffer.Offset = offset;
                    WriteBuffer.Buffer = NodeByteArrays.GetBytes(Mirror.WriteBufferSize);
                    // The Append call sits inside the Assert, so the Assert is what stores the
                    // data; it must succeed because length is below the freshly allocated size.
                    Assert.AreEqual(true, WriteBuffer.Buffer.Append(data, 0, length));
                }
                return (0);
            }
            // After WriteFlushed the buffer is kept but empty, so it restarts at this offset
            // instead of allocating again.
            if (WriteBuffer.Offset == -1) {
                if (length >= Mirror.WriteBufferSize) {
                    return (3);
                } else {
                    WriteBuffer.Offset = offset;
                    Assert.AreEqual(true, WriteBuffer.Buffer.Append(data, 0, length));
                }
                return (0);
            }
            // Only a write that starts exactly at the end of the buffered run can extend it; gaps
            // and overlaps need a flush first.
            if (WriteBuffer.Offset + WriteBuffer.Length != offset) {
                return (2);
            }
            // A false from Append is treated as not fitting, and the caller must flush.
            if (!WriteBuffer.Buffer.Append(data, 0, length)) {
                return (2);
            }
            return (1);
        }

        // Free the write buffer object.
        public void ReleaseWriteBuffer() {
            Lock();
            _ReleaseWriteBuffer();
            Unlock();
        }

        /// <summary>
        /// Buffered bytes are invalidated before the buffer is freed, so cached chunks from before
        /// the write are not served afterward.
        /// </summary>
        private void _ReleaseWriteBuffer() {
            if (WriteBuffer != null) {
                if (WriteBuffer.Offset != -1) {
                    Invalidate(WriteBuffer.Offset,WriteBuffer.Length);
                }
                WriteBuffer.Release();
                WriteBuffer = null;
            }
        }

        // Mark the write buffer flushed, and reset its offset
        public void WriteFlushed() {
            Lock();
            _WriteFlushed();
            Unlock();
        }

        /// <summary>
        /// Requires a non-null WriteBuffer. Invalidate reads Offset and Length before they are
        /// reset. Position 0 empties Length, and Offset -1 tells _BufferWrite and _DoRead that
        /// nothing is pending.
        /// </summary>
        private void _WriteFlushed() {
            Invalidate(WriteBuffer.Offset, WriteBuffer.Length);
            WriteBuffer.Buffer.Position = 0;
            WriteBuffer.Offset = -1;
        }

        /// <summary>
        /// EnableLogging is defined at the top of the file; without it, calls to Log and Dump are
        /// compiled out along with the evaluation of their arguments.
        /// </summary>
        [Conditional("EnableLogging")]
        private void Log(string t) {
            App.Log(id.ToString()+" "+t);
        }

        [Conditional("EnableLogging")]
        public void Dump() {
            Log("ReadCacheFile "+id.ToString()+":");
            Log("FileName=" + FileName);
            Log("refCount="+refCount.ToString());
            Log("has: "+MegaChunks.Count.ToString()+" chunks");
            for (int i=0; i<MegaChunks.Count; i++) {
                MegaChunk mc = MegaChunks[i];
                Log("  chunk "+i.ToString()+" Offset="+mc.Offset.ToString()+", Length="+mc.Length.ToString());
                mc.Dump();
            }
        }

        /// <summary>
        /// Linear scan returning the first MegaChunk whose HasChunk accepts the index, or null.
        /// </summary>
        private MegaChunk FindMegaChunk(int index) {
            for (int i=0; i<MegaChunks.Count; i++) {
                MegaChunk mc = MegaChunks[i];
                if (mc.HasChunk(index)) {
                    return (mc);
                }
            }
            return (null);
        }

        /// <summary>
        /// Find-or-create for the MegaChunk covering a chunk index, stamped as most recently used
        /// on every call, whether found or new.
        /// </summary>
        internal MegaChunk GetMegaChunk(int index) {
            MegaChunk mc = FindMegaChunk(index);
            if (mc == null) {
                mc = new MegaChunk();
                mc.Init(this, index, EnablePreloading);
                MegaChunks.Add(mc);
                Log(FileName + "GetMegaChunk " + index.ToString() + " add chunk");
                Dump();
            }
            mc.Used = nextUsed++;
            return (mc);
        }

        /// <summary>
        /// AddRef and Release lock MegaChunks rather than this, so they do not wait behind a read
        /// or flush holding the object lock; ReadCache.Find treats a count of zero as prunable.
        /// </summary>
        public void AddRef() {
            lock (MegaChunks) {
                ++refCount;
            }
        }

        public void Release() {
            lock (MegaChunks) {
                --refCount;
            }
        }

        // Called from ReadCache to flush and delete an old file
        public void Destroy() {
            // Locks MegaChunks, not this; ReadCache calls it while holding the Files lock.
            Log("ReadCache.Destroy "+FileName);
            lock (MegaChunks) {
                for (int i = 0; i < MegaChunks.Count; i++) {
                    MegaChunk mc = MegaChunks[i];
                    mc.Destroy();
                }
                MegaChunks.Clear();
            }
        }

        /// <summary>
        /// Evicts at most one MegaChunk per call, and only once the count reaches MaxChunks. For
        /// example, with 16 MegaChunks stamped 3 to 18, the one stamped 3 is destroyed if CanUnload
        /// allows; otherwise it stays and the count remains 16.
        /// </summary>
        private void PruneChunks() {
            if (MegaChunks.Count < MaxChunks) {
                return;
            }
            MegaChunk mc;
            int remI = -1;
            long least = long.MaxValue;
            for (int i=0; i<MegaChunks.Count; i++) {
                mc = MegaChunks[i];
                if (mc.Used < least) {
                    remI = i;
                    least = mc.Used;
                }
            }
            Log("PruneChunks There are "+MegaChunks.Count.ToString()+" MegaChunks");
            if (remI != -1) {
                mc = MegaChunks[remI];
                if (mc.CanUnload()) {
                    Log("Removed chunk "+mc.FirstChunk.ToString()+" at "+mc.Offset.ToString());
                    mc.Destroy();
                    MegaChunks.RemoveAt(remI);
                } else {
                    Log("Can't unload chunk "+mc.FirstChunk.ToString()+" at "+mc.Offset.ToString());
                    mc.DebugLocked();
                }
            }
        }

        // Return a list of the locked chunks from firstChunk to lastChunk.
        // Each chunk must be unlocked when done!
        private ReadCacheChunkList LoadChunks(FileContext fc, int firstChunk, int lastChunk) {
            // Cached chunks are locked at once. Missing ones become promises from MegaChunk.Get
            // and are all awaited together, so their loads overlap. A promise whose Result is not
            // a ReadCacheChunk is skipped, which can leave a gap that _DoRead treats as the end of
            // the data.
            List<Promise> proms = new List<Promise>();
            ReadCacheChunkList mcs = new ReadCacheChunkList();
            for (int f=firstChunk; f<=lastChunk; f++) {
                ReadCacheChunk rcc;
                MegaChunk mc = GetMegaChunk(f);
                rcc = mc.FindChunk(fc, f);
                if (rcc != null) {
                    rcc.Lock();
                    mcs.AddChunk(rcc);
                } else {
                    proms.Add(mc.Get(fc, f));
                }
            }
            if (proms.Count != 0) {
                //
                // Load one or more chunks in parallel
                //   proms for each chunk being received
                //   Load all chunks in parallel, gate result to wait for all chunks
                // Wait until chunks arrive
                //
                long tStart = Node.TickCount;
                Promise.WaitAll(proms);                // wait for all of the chunks
                tStart = Node.TickCount - tStart;
                if (fc != null) {
                    fc.Log("Read " + id.ToString()+ " waited " + Node.TicksToMs(tStart).ToString() + " for chunks "+firstChunk.ToString()+" to "+lastChunk.ToString());
                } else {
                    Log("Read waited " + Node.TicksToMs(tStart).ToString() + " for chunks " + firstChunk.ToString() + " to " + lastChunk.ToString());
                }
                foreach (Promise prom in proms) {
                    ReadCacheChunk rcc = prom.Result as ReadCacheChunk;
                    if (rcc != null) {
                        rcc.Lock();
                        mcs.AddChunk(rcc);
                    }
                }
            }
            return (mcs);
        }

        private NtStatus DoRead_NoCache(
          FileContext fc,
          byte[] buffer, out int bytesRead, long offset, DokanNet.IDokanFileInfo info, Mirror mirror
        ) {
            // Reads straight from the channel and bypasses the chunks. The handler is installed
            // before the request goes out and is what unlocks the channel and releases the waiter.
            // Binary data lands at buffer[0] with its length reported; a text reply leaves
            // bytesRead at 0.
            fc.BlockingOpen(0, 0);
            ApiChannel ch = fc.LockChannel();
            Waiter waitResponse = App.GetWaiter("dokan.readfile");
            int bRead = 0;
            ch.OnInput(delegate (ConnectionInputArgs ia) {
                Mirror.Log("ReadFile PayloadType=" + ia.PayloadType.ToString() + ", PayloadSize=" + ia.PayloadSize.ToString() + ", PayloadReceived=" + ia.PayloadReceived.ToString());
                Mirror.Log("  ia.Length=" + ia.Length.ToString());
                if (ia.IsBinary) {
                    Array.Copy(ia.Data, 0, buffer, 0, ia.Length);
                    bRead = ia.Length;
                } else if (ia.IsText) {
                    if (ia.Length == 0) {
                    } else {
                        Mirror.Log("ReadFile:[" + ia.Text + "]");
                    }
                } else {
                    Assert.Fail("ReadFile got an unexpected payloadType of " + ia.PayloadType.ToString());
                }
                fc.UnlockChannel();
                waitResponse.Release();
            }, 0);
            CmdDokanReadFileRequest rr = new CmdDokanReadFileRequest();
            rr.Length = buffer.Length;
            rr.Offset = offset;
            Mirror.Execute(ch, "dokan.readfile", rr);
            waitResponse.Wait();
            bytesRead = bRead;
            return (NtStatus.Success);
        }

        internal NtStatus DoRead(FileContext fc, byte[] buffer, out int bytesRead, long offset, DokanNet.IDokanFileInfo info, Mirror mirror) {
            //
            // Have a single-request-at-once lock on this file, since the highlevel APIs expect to read more than a chunk at a time
            //
            Lock();
            NtStatus rt = _DoRead(fc, buffer, out bytesRead, offset, info, mirror);
            Unlock();
            return(rt);
        }

        /// <summary>
        /// Example with 64k chunks: offset 100000 and a 65536-byte buffer give firstChunk 1 and
        /// lastChunk 2, since 165535/65536 is 2.
        /// </summary>
        private NtStatus _DoRead(FileContext fc, byte[] buffer, out int bytesRead, long offset, DokanNet.IDokanFileInfo info, Mirror mirror) {
           Log("DoRead offset=" + offset.ToString() + ", length=" + buffer.Length.ToString());
            Dump();
            int firstChunk= ReadCache.GetChunkAt(offset);
            int lastChunk = ReadCache.GetChunkAt(offset + buffer.Length - 1);
            int chunkSize = ReadCache.ChunkSize;

            // Records sequential runs in fc.Reads as "first..last" pieces. Reading chunks 4, 5, 6
            // and then 20 appends ",4..6" when 20 arrives and starts a new run at 20; a LastChunk
            // of -5 appends nothing.
            if (Mirror.TrackReads && fc != null) {
                if (fc.LastChunk != firstChunk && fc.LastChunk + 1 != (firstChunk)) {
                    if (fc.LastChunk != -5) {
                        fc.Reads = fc.Reads + "," + (fc.FirstChunk.ToString() + ".." + fc.LastChunk.ToString());
                    }
                    fc.FirstChunk = firstChunk;
                    fc.LastChunk = firstChunk;
                }
                fc.LastChunk = firstChunk;
            }

            ReadCacheChunkList mcs = LoadChunks(fc, firstChunk, lastChunk);
            // Pruning runs after LoadChunks, so the chunks this read needs already carry the
            // newest Used stamps.
            PruneChunks();
            //
            // Copy to our read buffer
            //
            // bytesToCopy = position in the read buffer for the next copy
            // bytesCopied = total bytes copied so far
            //

            long bytesCopied = 0;
            long bytesToCopy = 0 ;
            long bytesOffset = offset;
            // Continuing the example, chunk 1 copies into buffer[0] from file offset 100000. Then
            // bytesToCopy becomes 131072-100000 = 31072 and bytesOffset becomes 131072, so chunk 2
            // fills the rest from its start. A chunk missing from the list ends the loop and
            // leaves the tail unfilled.
            while (firstChunk <= lastChunk) {
                ReadCacheChunk rcc = mcs.FindChunk(firstChunk);
                if (rcc == null) {
                    firstChunk = (lastChunk + 1);
                } else {
                    bytesCopied += rcc.Copy(buffer, bytesToCopy,bytesOffset);
                    firstChunk++;
                    bytesToCopy = ((long)firstChunk * chunkSize) - offset;
                    bytesOffset = ((long)firstChunk * chunkSize);

                    // Balances the Lock taken in LoadChunks once the chunk has been copied.
                    rcc.Unlock();
                }
            }
            //
            // Count the actual amount that can be read, including pending writes.
            //

            long rt = offset + bytesCopied;
            // rt is the file position just past the last byte known. Pending writes that overlap
            // the request are copied over the cached bytes and can push rt further.
            if (WriteBuffer != null) {
                if (WriteBuffer.Offset != -1) {
                    if (WriteBuffer.Offset <= (offset + buffer.Length -1)) {
                        if ((WriteBuffer.Offset + WriteBuffer.Length) >= offset) {
                            // Example: a read at 1000 of 4096 bytes with 500 bytes pending at 3000
                            // gives bytesToCopy 2000, copyFrom 0 and copyTo min(5095, 3499) =
                            // 3499, so 500 bytes go to buffer[2000] and rt becomes at least 3500.
                            // With 1000 bytes pending at 500, copyFrom is 500, 500 bytes go to
                            // buffer[0], and rt is at least 1500.
                            int copyFrom = 0;
                            // We want the read at offset, and WriteBuffer.Offset contains some of the desired bytes
                            // Copy from the write to the read buffer
                            if (WriteBuffer.Offset < offset) {
                                copyFrom = (int)(offset - WriteBuffer.Offset);
                                bytesToCopy = 0;
                            } else {
                                bytesToCopy = WriteBuffer.Offset - offset;
                            }
                            long copyTo = offset + buffer.Length - 1;
                            long wto = WriteBuffer.Offset + WriteBuffer.Length - 1;
                            if (copyTo > wto) {
                                copyTo = wto;
                            }
                            bytesCopied = (copyTo - WriteBuffer.Offset - copyFrom) + 1;
                            Array.Copy(WriteBuffer.Data, copyFrom, buffer, bytesToCopy, bytesCopied);
                            wto = WriteBuffer.Offset + copyFrom + bytesCopied;
                            if (wto > rt) {
                                rt = wto;
                            }
                        }
                    }
                }
            }
            // bytesRead spans offset to rt, so a pending write past the cached end raises the
            // count.
            bytesRead = (int)(rt - offset);
            return (NtStatus.Success);
        }

        internal void BlockingFlushWrites(FileContext fc) {
            Lock();
            _BlockingFlushWrites(fc);
            Unlock();
        }

        /// <summary>
        /// fcLocked and chLocked track which locks are held, so the catch block releases exactly
        /// those. The write's byte count is not checked here; its status is left in
        /// BufferedWriteResult.
        /// </summary>
        private void _BlockingFlushWrites(FileContext fc) {
            bool fcLocked = false;
            bool chLocked = false;
            try {
                App.Log(">> BlockingFlushWrites " + FileName);
                Mirror.EnterFunc("BlockingFlushWrites");

                fc.Lock();
                fcLocked = true;

                // Nothing is pending: the buffer is null, or WriteFlushed has emptied it.
                if (WriteBuffer == null || WriteBuffer.Offset == -1) {
                    App.Log("<< BlockingFlushWrites (WriteBuffer=null)");
                    Mirror.ExitFunc("BlockingFlushWrites", null);
                    fcLocked = false;
                    fc.Unlock();
                    return;
                }
                ApiChannel ch = fc.LockChannel();
                chLocked = true;
                //
                // Make sure BlockingReallyWriteFile behaves correctly!!!!
                //
                Assert.AreEqual(false, bWriting, "BlockingFlushWrites is already writing");
                bWriting = true;
                BlockingReallyWriteFile(ch, WriteBuffer.Offset, WriteBuffer.Data, WriteBuffer.Length);
                bWriting = false;
                chLocked = false;
                fc.UnlockChannel();
                // Runs after the channel is unlocked; it invalidates the cached data and frees the
                // buffer, so the next BufferWrite allocates a new one.
                ReleaseWriteBuffer();
                Mirror.ExitFunc("BlockingFlushWrites", null);
                App.Log("<< BlockingFlushWrites");
                fcLocked = false;
                fc.Unlock();
            } catch (Exception e) {
                Log("UnhandledException:" + e.ToString());
                bWriting = false;
                if (chLocked) {
                    fc.UnlockChannel();
                }
                if (fcLocked) {
                    fc.Unlock();
                }
                // The exception is not rethrown, so callers see the failure only through
                // BufferedWriteResult.
                BufferedWriteResult = NtStatus.InternalError;
            }
        }

        // This is the internal blocking write command, it:
        // - wait for each buffer to be written before sending another
        // - actually does the sending of data
        // - processes responses from server
        //
        // It must do this in a blocking way to prevent errors that would happen
        // if one thread gets very far ahead of the next
        //
        // For example, it is possible for debug.txt in c:\test\1 to be
        // written as "1" instead of "1234", because this thread read from the
        // HD sooner than the server wrote to it.
        public int BlockingReallyWriteFile(ApiChannel ch, long offset, byte[] buffer,int length) {
            // Holds the object lock for the whole round trip, released in finally even on failure.
            // It returns length when the reply is Success, otherwise 0.
            Lock();
            try {
                return (_BlockingReallyWriteFile(ch, offset, buffer, length));
            } finally {
                Unlock();
            }
        }

        private int _BlockingReallyWriteFile(ApiChannel ch, long offset, byte[] buffer,int length) {
            if (offset < 0) {
                Assert.Fail("Offset is "+offset.ToString());
            }
            Mirror.EnterFunc("BlockingReallyWriteFile");
            // The method blocks on the waiter while the send runs through Node.OnEventThread, so
            // it is checked not to run on the event thread.
            Node.AssertIsNotEventThread();
            Assert.IsNotNull(ch);
            // A zero-length write returns before anything is sent or Mirror.NotIdle is called.
            if (length == 0) {
                Mirror.ExitFunc("BlockingReallyWriteFile", null);
                return (0);
            }
            Mirror.NotIdle();
            int nBytes = 0;
            Waiter w = App.GetWaiter("dokan.writefile");

            // Installed before the request is queued. A non-text reply sets InternalError. Text
            // beginning "OK " is parsed as JSON after those three characters, and an unparsable
            // body becomes InternalError. Any other text leaves BufferedWriteResult unchanged and
            // nBytes at 0. The waiter is released in every case.
            ch.OnInput(delegate (ConnectionInputArgs ia) {
                Mirror.AssertNotIdle();
                if (!ia.IsText) {
                    Log("WriteFile PayloadType=" + ia.PayloadType.ToString() + ", PayloadSize=" + ia.PayloadSize.ToString() + ", PayloadReceived=" + ia.PayloadReceived.ToString());
                    BufferedWriteResult = NtStatus.InternalError;
                } else {
                    Log("WriteFile Text ia.Length=" + ia.Length.ToString() + ", bytes=" + length.ToString());
                    if (ia.Text.StartsWith("OK ")) {
                        CmdDokanWriteFileResponse r = NodeNet.Json.TryParse<CmdDokanWriteFileResponse>(ia.Text.Substring(3));
                        BufferedWriteResult = r == null ? NtStatus.InternalError : r.Result;
                        if (BufferedWriteResult == NtStatus.Success) {
                            nBytes = length;
                        }
                    }
                }
                w.Release();
            }, 0);
            // On the event thread, the request header is sent, then exactly length raw bytes from
            // buffer, then a flush.
            Node.OnEventThread(delegate () {
                App.Log("dokan.writefile " + length.ToString() + " at " + offset.ToString());
                CmdDokanWriteFileRequest req = new CmdDokanWriteFileRequest();
                req.Offset = offset;
                req.Length = length;
                Mirror.Execute(ch, "dokan.writefile", req);
                ch.Write(buffer, length);
                ch.Flush();
            });
            w.Wait();
            Mirror.ExitFunc("BlockingReallyWriteFile", null);
            Mirror.Idle();
            return (nBytes);
        }

        /// <summary>
        /// The range is passed on, but _Invalidate discards every MegaChunk, so even a one-byte
        /// write clears the file's entire read cache.
        /// </summary>
        public void Invalidate(long offset, long size) {
            Lock();
            _Invalidate(offset, size);
            Unlock();
        }

        // Drops the whole cache of this file.
        private void _Invalidate(long offset, long size) {
            Log("ReadCache.Invalidate "+FileName);
            Destroy();
        }

    } // class ReadCacheFile

}
